/*
 * Makes the launcher install itself: Run copies the running executable and any server.txt into
 * DataDir, creates desktop and Start menu shortcuts, and starts that copy with the same arguments.
 * A true result tells the caller to stop running here. CleanOld deletes leftover update files.
 * Quote builds Windows command lines and is also used by GameRunner. The shortcut code talks to
 * the Windows shell link object through COM interop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dorlaria.Launcher
{
    public static class Install
    {
        public static void CleanOld(Config cfg)
        {
            try
            {
                string old = Path.Combine(cfg.DataDir, "Dorlaria.old.exe");
                // Errors are swallowed; a file still in use is simply tried again on a later run.
                if (File.Exists(old)) File.Delete(old);
                string fresh = cfg.InstalledExe + ".new";   // left behind if an earlier update aborted before renaming
                if (File.Exists(fresh)) File.Delete(fresh);
            }
            catch { }
        }

        public static bool IsInstalledCopy(Config cfg)
        {
            // Compares full paths case-insensitively, as Windows paths are.
            return string.Equals(Path.GetFullPath(cfg.ExePath), Path.GetFullPath(cfg.InstalledExe), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Copies this launcher into the data directory and starts that copy. False means "carry on here".</summary>
        public static bool Run(Config cfg, string[] args)
        {
            // Portable runs and the installed copy itself never copy or relaunch.
            if (cfg.Portable || IsInstalledCopy(cfg)) return false;
            Directory.CreateDirectory(cfg.DataDir);
            // Overwrites any earlier installed copy.
            File.Copy(cfg.ExePath, cfg.InstalledExe, true);
            string server = Path.Combine(Path.GetDirectoryName(cfg.ExePath) ?? ".", "server.txt");
            // Copied so the installed copy's Load finds server.txt beside its own executable.
            if (File.Exists(server)) File.Copy(server, Path.Combine(cfg.DataDir, "server.txt"), true);
            if (!cfg.NoShortcuts)
            {
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dorlaria.lnk");
                string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dorlaria.lnk");
                Shortcut(desktop, cfg); Shortcut(menu, cfg);
            }
            // The original arguments are re-quoted so the installed copy sees the same flags.
            var psi = new ProcessStartInfo(cfg.InstalledExe, Quote(args)) { UseShellExecute = false, WorkingDirectory = cfg.DataDir };
            Process.Start(psi);
            return true;
        }

        private static void Shortcut(string lnk, Config cfg)
        {
            try
            {
                // Each failure while building or saving a shortcut is ignored, so installing
                // continues without it.
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(cfg.InstalledExe);
                link.SetWorkingDirectory(cfg.DataDir);
                link.SetIconLocation(cfg.InstalledExe, 0);
                link.SetDescription("Dorlaria");
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            }
            catch { }
        }

        public static string Quote(string[] args)
        {
            return string.Join(" ", Array.ConvertAll(args, QuoteOne));
        }

        private static string QuoteOne(string a)
        {
            // Non-empty arguments with no space, tab or quote pass through unchanged; an empty
            // argument becomes "".
            if (a.Length != 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var s = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                // Backslashes are counted and written only once the next character is known, since
                // they mean something only before a quote.
                if (c == '\\') { slashes++; continue; }
                // Before a quote, n backslashes become 2n+1 so the quote stays literal: say "hi"
                // becomes "say \"hi\"".
                s.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                s.Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\My Dir\
            // becomes "C:\My Dir\\".
            return s.Append('\\', slashes * 2).Append('"').ToString();
        }

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLink { }

        /// <summary>
        /// COM calls these methods by their position in the interface, so the declaration order
        /// must not change.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
            void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key); void SetHotkey(short key);
            void GetShowCmd(out int cmd); void SetShowCmd(int cmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
