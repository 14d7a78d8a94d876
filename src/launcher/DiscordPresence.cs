using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Dorlaria.Launcher
{
    /// <summary>
    /// Shows what the player is doing on their Discord profile — "In the menus", "Fighting ...", a place and level —
    /// read from a state file the game writes, with the game's art and a button that opens the site.
    /// The Discord RPC protocol is a named pipe (\\.\pipe\discord-ipc-0) with a little binary framing.
    /// Everything here is best effort: if Discord is not running, or is too old, the calls are dropped silently.
    /// </summary>
    public sealed class DiscordPresence
    {
        // The game's Discord developer application. The button opens the website.
        private const string ClientId = "YOUR_DISCORD_CLIENT_ID";
        private const string Site = BuildInfo.Web;
        private readonly string _file;
        private readonly int _pid;
        /// <summary>
        /// Set by Stop on the caller's thread and read by the send and reader threads.
        /// </summary>
        private volatile bool _stop;
        private NamedPipeClientStream _pipe;
        private string _sent, _key;
        private long _since;
        private string _menuSeen;
        private DateTime _menuAt;
        /// <summary>
        /// Serializes frames from the Run thread and from the Listen thread, which answers pings,
        /// so their bytes never interleave on the pipe.
        /// </summary>
        private readonly object _write = new object();

        public DiscordPresence(string file, int pid)
        {
            _file = file;
            _pid = pid;
        }

        public void Start()
        {
            var thread = new Thread(Run) { IsBackground = true, Name = "discord" };
            thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            Close();
        }

        private void Run()
        {
            var json = new JavaScriptSerializer();
            var retryAt = DateTime.MinValue;
            while (!_stop)
            {
                try
                {
                    if (_pipe == null && DateTime.Now >= retryAt)
                    {
                        // After a failed connect, the loop waits 15 seconds before trying all
                        // pipes again, while still sleeping 2 seconds per pass.
                        if (!Connect()) { retryAt = DateTime.Now.AddSeconds(15); }
                        else { _sent = null; }
                    }
                    if (_pipe != null)
                    {
                        var activity = Build(Read(json));
                        // The activity is sent only when the built JSON text differs from the last
                        // one sent. An unreadable or missing state file gives null and sends
                        // nothing.
                        if (activity != null && activity != _sent)
                        {
                            Send(1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + _pid + ",\"activity\":" + activity + "},\"nonce\":\""
                                    + Guid.NewGuid().ToString("N") + "\"}");
                            _sent = activity;
                        }
                    }
                }
                catch { Close(); retryAt = DateTime.Now.AddSeconds(15); }
                Thread.Sleep(2000);
            }
        }

        private Dictionary<string, object> Read(JavaScriptSerializer json)
        {
            try { return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_file)); }
            catch { return null; }
        }

        private string Build(Dictionary<string, object> o)
        {
            Func<string, string> Str = name => { object v; return o.TryGetValue(name, out v) && v != null ? v.ToString() : null; };
            if (o == null) return null;
            bool menu = o.ContainsKey("menu");
            if (menu)
            {
                // Opening a save briefly shows the save files on the title screen before the game loads, which read
                // as "back at the title" on the profile. Keep the last real status for a few seconds instead.
                if (_menuSeen == null) { _menuSeen = "menu"; _menuAt = DateTime.Now; }
                // For the first 6 seconds of a menu spell nothing is sent, so the old status
                // stays. If nothing has been sent yet on this connection, the menu is shown at
                // once.
                if ((DateTime.Now - _menuAt).TotalSeconds < 6 && _sent != null) return null;
            }
            else _menuSeen = null;
            string place = Str("place"), boss = Str("boss"), phase = Str("phase"), cls = Str("cls"), level = Str("level");
            string key = menu ? "menu" : (boss != null ? "boss:" + boss : "world:" + Str("world"));
            // The start time moves only when this key changes: entering the menu, a different
            // boss, or a different world. Discord's counter therefore restarts at each of those.
            if (key != _key) { _key = key; _since = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

            string details, state;
            if (menu) { details = "In the menus"; state = null; }
            else if (boss != null) { details = "Fighting " + boss; state = !string.IsNullOrEmpty(phase) ? Title(phase) + " · " + place : place; }
            else { details = place ?? "Dorlaria"; state = cls != null ? cls + " · Level " + level : null; }

            var s = new StringBuilder("{");
            s.Append("\"details\":").Append(Q(Cut(details)));
            if (state != null) s.Append(",\"state\":").Append(Q(Cut(state)));
            // A timestamp with only "start" makes Discord count up from the moment the game opened.
            s.Append(",\"timestamps\":{\"start\":").Append(_since).Append('}');
            string art = Str("art");
            s.Append(",\"assets\":{");
            if (!menu && art != null)
                s.Append("\"large_image\":").Append(Q(Site + "/loading/art/" + art + ".png"))
                 .Append(",\"large_text\":").Append(Q(Cut(place ?? "Dorlaria")))
                 .Append(",\"small_image\":").Append(Q(Site + "/site/icon.png"))
                 .Append(",\"small_text\":\"Dorlaria\"");
            else s.Append("\"large_image\":").Append(Q(Site + "/site/icon.png")).Append(",\"large_text\":\"Dorlaria\"");
            s.Append('}');
            // The party counter sends no invite (no secret is ever sent), it only draws "in a party" on the card.
            int n, cap;
            // A party is shown only from 2 players. The size is raised to at least the count, e.g.
            // party 3 with cap 2 sends [3,3].
            if (!menu && state != null && int.TryParse(Str("party"), out n) && int.TryParse(Str("cap"), out cap) && n >= 2)
                s.Append(",\"party\":{\"id\":\"hf-party\",\"size\":[").Append(n).Append(',').Append(Math.Max(cap, n)).Append("]}");
            s.Append(",\"buttons\":[{\"label\":\"Play Dorlaria\",\"url\":").Append(Q(Site)).Append("}]");
            s.Append('}');
            return s.ToString();
        }

        private static string Title(string s)
        {
            // Words made only of i, v and x are treated as Roman numerals and fully capitalized,
            // e.g. "phase ii" becomes "Phase II". Other words get only their first letter
            // capitalized.
            var w = s.ToLowerInvariant().Split(' ');
            for (int i = 0; i < w.Length; i++)
                if (w[i].Length != 0) w[i] = w[i].Trim('i', 'v', 'x').Length == 0
                    ? w[i].ToUpperInvariant() : char.ToUpperInvariant(w[i][0]) + w[i].Substring(1);
            return string.Join(" ", w);
        }

        private static string Cut(string s)
        {
            // Keeps every text between 2 and 128 characters. Empty text becomes "Dorlaria", and a
            // single character gets a trailing space.
            if (string.IsNullOrEmpty(s)) return "Dorlaria";
            if (s.Length < 2) s += " ";
            return s.Length <= 128 ? s : s.Substring(0, 128);
        }

        private static string Q(string s)
        {
            var o = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') o.Append('\\').Append(c);
                else if (c < 0x20) o.Append("\\u").Append(((int)c).ToString("x4"));
                else o.Append(c);
            }
            return o.Append('"').ToString();
        }

        private bool Connect()
        {
            // Tries discord-ipc-0 through discord-ipc-9 with 200 ms each, so a full miss takes
            // about 2 seconds.
            for (int i = 0; i < 10; i++)
            {
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                try { p.Connect(200); }
                catch { p.Dispose(); continue; }
                _pipe = p;
                try
                {
                    // The handshake (op 0) must be the first frame. The reader starts only after
                    // it has been written.
                    Send(0, "{\"v\":1,\"client_id\":\"" + ClientId + "\"}");
                    var reader = new Thread(Listen) { IsBackground = true, Name = "discord-read" };
                    reader.Start(p);
                    return true;
                }
                catch { Close(); }
            }
            return false;
        }

        // Discord's replies and errors must be read while the game is up; otherwise the pipe fills
        // and later writes block.
        private void Listen(object state)
        {
            var p = (NamedPipeClientStream)state;
            var head = new byte[8];
            try
            {
                while (!_stop && p.IsConnected)
                {
                    if (!Fill(p, head, 8)) break;
                    int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
                    // A negative or oversized length means the stream is out of step, so reading
                    // stops before a huge buffer is allocated.
                    if (len < 0 || len > 1048576) break;
                    var buf = new byte[len];
                    if (!Fill(p, buf, len)) break;
                    string text = Encoding.UTF8.GetString(buf);
                    if (op == 3) Send(4, text); // ping: answer it or Discord drops the connection
                    else if (text.Contains("\"evt\":\"ERROR\"")) Log(text);
                    else if (op == 2) break; // close
                }
            }
            catch { }
            // Only closes the pipe if it is still the current one, so a reader left over from an
            // older connection cannot close a newer one.
            if (_pipe == p) Close();
        }

        private void Log(string text)
        {
            try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(_file), "discord.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine); }
            catch { }
        }

        private static bool Fill(Stream s, byte[] buf, int n)
        {
            int got = 0;
            // Read may return fewer bytes than asked, so the loop repeats until n bytes arrive. A
            // return of 0 means the pipe closed.
            while (got < n) { int r = s.Read(buf, got, n - got); if (r <= 0) return false; got += r; }
            return true;
        }

        private void Send(int op, string payload)
        {
            var body = Encoding.UTF8.GetBytes(payload);
            // Each frame is an 8-byte header, the opcode then the body length, followed by the
            // UTF-8 body. A 20-byte payload makes a 28-byte frame.
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            lock (_write)
            {
                var p = _pipe;
                // Throwing here lets the callers' catch blocks close the pipe and schedule a
                // retry.
                if (p == null) throw new IOException("not connected");
                p.Write(frame, 0, frame.Length);
                p.Flush();
            }
        }

        private void Close()
        {
            // The field is cleared before disposing, so other threads see null instead of a stream
            // being torn down.
            var p = _pipe; _pipe = null;
            try { if (p != null) p.Dispose(); } catch { }
        }
    }
}
