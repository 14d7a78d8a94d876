/*
 * Keeps the local data directory in line with the published manifest, over plain HTTP requests
 * with fixed timeouts. LoadManifest fetches and stores the manifest, retrying briefly. Outdated,
 * LauncherOutdated and SelfUpdate read that stored manifest, so LoadManifest must run first.
 * Outdated compares local SHA-256 hashes against it, and Download fetches each mismatch through
 * DownloadTo, which verifies the hash before replacing the file. SelfUpdate swaps the running
 * launcher executable by renaming it aside and then starts the new copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace Dorlaria.Launcher
{
    // Keeps the installed build equal to what the website publishes.
    //
    //   GET {host}/launcher/manifest.txt              the contents (one file per line)
    //   GET {host}/launcher/files/<path>?h=<sha256>   each file that does not match
    //
    public sealed class Updater
    {
        readonly Config _cfg;
        public Manifest Manifest { get; private set; }

        public Updater(Config cfg)
        {
            _cfg = cfg;
            // These ServicePointManager settings are process-wide, so they also affect every other
            // request the launcher makes. Where Tls13 is unsupported, setting it throws
            // NotSupportedException, which is ignored, leaving Tls12 enabled.
            ServicePointManager.DefaultConnectionLimit = 4;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch (NotSupportedException) { }
            ServicePointManager.Expect100Continue = false;
        }

        static HttpWebRequest Open(string url, int timeout, int readTimeout)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = timeout; r.ReadWriteTimeout = readTimeout; r.KeepAlive = false;
            r.UserAgent = "DorlariaLauncher/" + BuildInfo.Version;
            return r;
        }

        public string FetchText(string path)
        {
            using (var r = Open(_cfg.BaseUrl + path, 10000, 15000).GetResponse())
            using (var s = new StreamReader(r.GetResponseStream(), System.Text.Encoding.UTF8))
                return s.ReadToEnd();
        }

        public byte[] FetchBytes(string path)
        {
            using (var r = Open(_cfg.BaseUrl + path, 10000, 15000).GetResponse())
            using (var s = r.GetResponseStream())
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        public Manifest LoadManifest()
        {
            // Up to three attempts on WebException, sleeping 1500 ms and then 3000 ms between
            // them. The third failure propagates. Parse errors are not caught at all.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // The ticks value makes every request URL distinct.
                    Manifest = Manifest.Parse(FetchText("/launcher/manifest.txt?t=" + DateTime.UtcNow.Ticks));
                    return Manifest;
                }
                catch (WebException) when (attempt < 3) { Thread.Sleep(1500 * attempt); }
            }
        }

        // reads the published manifest without keeping it as the current one
        public Manifest PeekManifest()
        {
            return Manifest.Parse(FetchText("/launcher/manifest.txt?t=" + DateTime.UtcNow.Ticks));
        }

        public List<Manifest.Entry> Outdated()
        {
            // A missing local file only counts as outdated if Sha256Of returns something other
            // than the manifest hash for it.
            return Manifest.Files.Where(e => Manifest.Sha256Of(Local(e)) != e.Sha256).ToList();
        }

        public string Local(Manifest.Entry e)
        {
            return Path.Combine(_cfg.DataDir, e.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        // @param progress (text, fraction 0..1)
        public void Download(List<Manifest.Entry> files, Action<string, double> progress)
        {
            // Progress is measured in manifest sizes, not received bytes. Math.Max keeps an empty
            // list from dividing by zero. For example, with 3 MB and 1 MB files, reading 0.5 MB of
            // the second reports (3+0.5)/4 = 0.875.
            long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
            foreach (var e in files)
            {
                string name = Path.GetFileName(e.Path);
                long baseDone = done;
                for (int attempt = 1; ; attempt++)
                {
                    // Each retry restarts the file from zero, so progress is computed from
                    // baseDone, not from the running done.
                    try { DownloadTo(e, Local(e), got => progress(_cfg.T("Downloading ", "Descargando ") + name, (double)(baseDone + got) / total)); break; }
                    catch (Exception ex) when (attempt < 4 && (ex is IOException || ex is WebException))
                    {
                        progress(_cfg.T("Connection dropped, trying again...", "Se cortó, probando de nuevo..."), (double)baseDone / total);
                        Thread.Sleep(1500 * attempt);
                    }
                }
                done += e.Size;
            }
            progress(_cfg.T("Up to date", "Actualizado"), 1.0);
        }

        void DownloadTo(Manifest.Entry e, string target, Action<long> onBytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string tmp = target + ".part";
            // Spaces become underscores only in the request URL. The local target keeps the
            // manifest path.
            using (var r = Open(_cfg.BaseUrl + "/launcher/files/" + e.Path.Replace(' ', '_') + "?h=" + e.Sha256, 15000, 30000).GetResponse())
            using (var s = r.GetResponseStream())
            using (var f = File.Create(tmp))
            {
                var buf = new byte[81920];
                long got = 0, lastReport = 0;
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    f.Write(buf, 0, n);
                    got += n;
                    // Reports roughly every 256 KiB, and then once more after the loop so the last
                    // value is the full byte count.
                    if (got - lastReport > 256 * 1024) { onBytes(got); lastReport = got; }
                }
                onBytes(got);
            }
            // The target is touched only after the hash matches, so a broken download never
            // replaces a working file.
            if (Manifest.Sha256Of(tmp) != e.Sha256) { File.Delete(tmp); throw new IOException("the download of " + e.Path + " came out wrong (checksum)"); }
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
        }

        // a running launcher cannot overwrite its own executable, so it
        // renames itself and starts the new one
        public bool LauncherOutdated()
        {
            // Self-update applies only to a non-portable launcher that is running from its
            // installed path, and only when the manifest names a launcher entry.
            if (_cfg.Portable || Manifest?.Launcher == null) return false;
            if (!string.Equals(Path.GetFullPath(_cfg.ExePath), Path.GetFullPath(_cfg.InstalledExe), StringComparison.OrdinalIgnoreCase)) return false;
            return Manifest.Sha256Of(_cfg.ExePath) != Manifest.Launcher.Sha256;
        }

        public void SelfUpdate(Action<string, double> progress, string[] args)
        {
            string next = _cfg.InstalledExe + ".new";
            DownloadTo(new Manifest.Entry
            {
                Path = Manifest.Launcher.Path,
                Sha256 = Manifest.Launcher.Sha256,
                Size = Manifest.Launcher.Size
            }, next, got => progress(_cfg.T("Updating the launcher", "Actualizando el launcher"),
                                     (double)got / Math.Max(1, Manifest.Launcher.Size)));

            string old = Path.Combine(_cfg.DataDir, "Dorlaria.old.exe");
            if (File.Exists(old)) File.Delete(old);
            // If moving the new file in fails, the old executable is renamed back before the error
            // propagates. The caller is expected to exit once the new process starts.
            File.Move(_cfg.InstalledExe, old);          // a running exe can be renamed, not overwritten
            try { File.Move(next, _cfg.InstalledExe); }
            catch { File.Move(old, _cfg.InstalledExe); throw; }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_cfg.InstalledExe, Install.Quote(args)) { UseShellExecute = false });
        }
    }
}
