/*
 * Starts the game and reports when it exits. Start chooses between two launch paths by
 * Config.UseAir: the player executable running the SWF, or the game executable directly. Each path
 * builds its argument list from Config, quotes it with Install.Quote and raises Exited when the
 * process ends. The player path starts a thread that keeps resetting the window title and icons.
 * The game-executable path writes a presence file and runs a DiscordPresence tracker that stops on
 * exit. Game holds the most recently started process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Dorlaria.Launcher
{
    public sealed class GameRunner
    {
        readonly Config _cfg;
        readonly Icon _big, _small;
        public Process Game { get; private set; }
        public event Action Exited;

        public GameRunner(Config cfg, Icon big, Icon small)
        {
            _cfg = cfg; _big = big; _small = small;
        }

        /// <summary>
        /// False before the first Start and after the process has exited.
        /// </summary>
        public bool Running { get { return Game != null && !Game.HasExited; } }

        public void Start()
        {
            // Computed before the branch so both launch paths open at the same size.
            Size sz = WindowSize();
            if (_cfg.UseAir) { StartAir(sz); return; }
            Directory.CreateDirectory(_cfg.Saves);
            // The player is allowed to open a socket to the game server's port.
            var args = new List<string> { "--no-gui", "--socket-allow", _cfg.Host + ":" + Config.GamePort };
            if (_cfg.Host == "127.0.0.1")     // allow both spellings of local
                args.AddRange(new[] { "--socket-allow", "localhost:" + Config.GamePort });
            // Saves go to DataDir/saves, created above so the player can write there.
            args.AddRange(new[] { "--save-directory", _cfg.Saves, "--width", sz.Width.ToString(), "--height", sz.Height.ToString() });
            if (_cfg.Mute) args.AddRange(new[] { "--volume", "0" });
            // Safe mode uses OpenGL at low quality and low power; any other non-auto mode is passed through.
            string gfx = _cfg.EffectiveGraphics;
            if (gfx == "safe") args.AddRange(new[] { "--graphics", "gl", "--quality", "low", "--power", "low" });
            else if (gfx != "auto") args.AddRange(new[] { "--graphics", gfx });
            // The -P arguments carry the server, language and optional web and Hf values into the
            // game.
            args.Add("-Pserver=" + _cfg.Host);
            args.Add("-Plang=" + _cfg.LangCode);
            if (!string.IsNullOrEmpty(_cfg.Web)) args.Add("-Pweb=" + _cfg.BaseUrl);
            if (!string.IsNullOrEmpty(_cfg.Hf)) args.Add("-Phf=" + _cfg.Hf);
            // "data/" is relative to the working directory, which is the SWF's folder.
            if (_cfg.AssetsReady) args.AddRange(new[] { "--filesystem-access-mode", "allow", "-Passets=data/" });
            // Extra --pass values go in unchanged, after the launcher's own arguments and before
            // the SWF path, which is added last.
            args.AddRange(_cfg.Pass);
            args.Add(_cfg.Swf);
            var psi = new ProcessStartInfo(_cfg.Player, Install.Quote(args.ToArray()))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(_cfg.Swf),
            };
            Game = Process.Start(psi);
            // Without EnableRaisingEvents the Exited handler below would not fire.
            Game.EnableRaisingEvents = true;
            Game.Exited += (s, e) => { if (Exited != null) Exited(); };
            // Background thread, so it does not keep the launcher alive.
            var brand = new Thread(Brand) { IsBackground = true, Name = "brand" };
            brand.Start();
        }

        private void StartAir(Size sz)
        {
            var args = new List<string>
            {
                "-Pserver=" + _cfg.Host,
                "-Pwidth=" + sz.Width, "-Pheight=" + sz.Height,
                "-Plang=" + _cfg.LangCode,
            };
            // The presence file lives in DataDir, which may not exist yet on a first run.
            Directory.CreateDirectory(_cfg.DataDir);
            string presence = Path.Combine(_cfg.DataDir, "presence.json");
            args.Add("-Ppresence=" + presence);
            if (!string.IsNullOrEmpty(_cfg.Web)) args.Add("-Pweb=" + _cfg.BaseUrl);
            if (!string.IsNullOrEmpty(_cfg.Hf)) args.Add("-Phf=" + _cfg.Hf);
            if (_cfg.Mute) args.Add("-Pmute=1");
            if (_cfg.AssetsReady) args.Add("-Passets=data/");
            // The GPU preference is written to the registry before the process starts so the game
            // picks it up.
            _cfg.ApplyAirGpu();
            // cpu and safe turn GPU drawing off.
            if (_cfg.Mode == "cpu" || _cfg.Mode == "safe") args.Add("-Pgpu=0");
            args.AddRange(_cfg.Pass);
            var psi = new ProcessStartInfo(_cfg.AirExe, Install.Quote(args.ToArray()))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(_cfg.AirExe),
            };
            // The game writes its state to this file and the launcher forwards it to Discord. Start it at the menu
            // so the file exists from the moment the game starts.
            try { File.WriteAllText(presence, "{\"menu\":true}"); } catch { }
            Game = Process.Start(psi);
            // Tracks the game's process id, and is stopped in the exit handler below.
            var discord = new DiscordPresence(presence, Game.Id);
            discord.Start();
            Game.EnableRaisingEvents = true;
            Game.Exited += (s, e) => { discord.Stop(); if (Exited != null) Exited(); };
        }

        // Open at the largest 16:9 window that fits this screen.
        private static Size WindowSize()
        {
            // Worked example at 96 DPI with a 1920x1040 work area: maxW = min(1600, 1632) = 1600,
            // maxH = min(884, 900) = 884, so the window is 1571x884.
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) // scale between device and DIP pixels
            {
                float scale = g.DpiX / 96f;
                int maxW = Math.Min(1600, (int)(work.Width / scale * 0.85f));
                int maxH = Math.Min((int)(work.Height / scale * 0.85f), maxW * 9 / 16);
                return new Size(maxH * 16 / 9, maxH);
            }
        }

        // The SWF resets the window's own title during boot, so keep putting the final brand back until
        // the title has settled (cheap no-op afterwards).
        private void Brand()
        {
            // Captures the process once, so a later Start does not change which window this thread
            // watches.
            Process p = Game;
            while (!p.HasExited)
            {
                try
                {
                    // Refresh is needed or MainWindowHandle stays at the value cached before the
                    // window appeared.
                    p.Refresh();
                    IntPtr h = p.MainWindowHandle;
                    if (h != IntPtr.Zero && Native.TitleOf(h) != "Dorlaria")
                    {
                        Native.SetWindowText(h, "Dorlaria");
                        Native.SendMessage(h, Native.WM_SETICON, (IntPtr)Native.ICON_BIG, _big.Handle);
                        Native.SendMessage(h, Native.WM_SETICON, (IntPtr)Native.ICON_SMALL, _small.Handle);
                    }
                }
                catch (InvalidOperationException) { break; }
                Thread.Sleep(400);
            }
        }
    }
}
