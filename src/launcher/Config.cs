/*
 * Holds the launcher's settings and builds them once in Load. Defaults come first, then lines from
 * server.txt beside the executable, then command-line flags, then the language and graphics
 * choices read from text files in DataDir. Most paths hang off DataDir, so --data moves the saves,
 * the installed copy, the game files and both choice files together. NextLang and NextGraphics
 * cycle a choice and write it back to its file. The graphics mode list depends on UseAir, which,
 * unless set, follows whether the game executable exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Dorlaria.Launcher
{
    public sealed class Config
    {
        public string Host { get; private set; }
        public string Web { get; private set; }
        public string DataDir { get; private set; }
        public bool Portable { get; private set; }
        public bool NoShortcuts { get; private set; }
        public string Hf { get; private set; }
        public const int HttpPort = 8080;
        public const int GamePort = 2050;
        public const string AirFile = "game/Dorlaria.exe";
        public const string XmlsFile = "game/data/xmls.bin";
        public const string TexturesFile = "game/data/textures.bin";
        /// <summary>
        /// Null means "not set", so UseAir checks for AirExe on disk each time it is read.
        /// </summary>
        private bool? _useAir;
        public bool Spanish { get { return LangCode == "es"; } }
        public List<string> Pass { get; } = new List<string>();
        public static readonly string[] GraphicsModes = { "auto", "dx12", "vulkan", "gl", "safe" };
        public static readonly string[] AirModes = { "auto", "power", "cpu", "safe" };
        public string Graphics { get; private set; } = "auto";
        private string LangFile { get { return Path.Combine(DataDir, "lang.txt"); } }
        /// <summary>
        /// If LangCode is not in Lang.Codes, IndexOf returns -1 and Math.Max picks the first name.
        /// </summary>
        public string LangName { get { return Lang.Names[Math.Max(0, Array.IndexOf(Lang.Codes, LangCode))]; } }

        public void NextLang()
        {
            int i = Array.IndexOf(Lang.Codes, LangCode);
            // Wraps from the last code to the first, and an unknown current code also starts at
            // the first; the choice is saved to lang.txt.
            SetLang(Lang.Codes[(i + 1) % Lang.Codes.Length], true);
        }

        public string LangCode { get; private set; } = "en";
        public readonly Lang Strings = new Lang();
        public void SetLang(string code, bool save)
        {
            // Unsupported codes, such as a system language that is not shipped, become English.
            if (Array.IndexOf(Lang.Codes, code) < 0) code = "en";
            LangCode = code;
            if (code == "en") Strings.Load();
            else Strings.Load(Lang.Embedded(code), Lang.Cached(DataDir, code));
            // Write failures are ignored, so the language still applies for this run even if it
            // cannot be saved.
            if (save) try { Directory.CreateDirectory(DataDir); File.WriteAllText(LangFile, code); } catch { }
        }

        public string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }
        public string InstalledExe { get { return Path.Combine(DataDir, "Dorlaria.exe"); } }
        public string BaseUrl { get { return string.IsNullOrEmpty(Web) ? "http://" + Host + ":" + HttpPort : Web.TrimEnd('/'); } }
        public string Swf { get { return Path.Combine(DataDir, "game", "WebMain.swf"); } }
        public string Player { get { return Path.Combine(DataDir, "player", "dorlaria-player.exe"); } }
        public string AirExe { get { return Path.Combine(DataDir, "game", "Dorlaria.exe"); } }
        public bool UseAir { get { return _useAir ?? File.Exists(AirExe); } set { _useAir = value; } }

        /// <summary>
        /// The SWF is required in both modes, and then whichever executable the current mode
        /// launches.
        /// </summary>
        public bool Installed { get { return File.Exists(Swf) && (UseAir ? File.Exists(AirExe) : File.Exists(Player)); } }

        public static Config Load(string[] args)
        {
            var c = new Config();
            c.Host = "game-server.example";
            c.Web = BuildInfo.Web;
            c.DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorlaria");
            // Any read error leaves the defaults, or the lines already applied, in place.
            try
            {
                // Each non-blank line starting with "http" (any case) replaces Web, and every
                // other line replaces Host, so later lines override earlier ones.
                var file = Path.Combine(Path.GetDirectoryName(c.ExePath) ?? ".", "server.txt");
                if (File.Exists(file)) // a distributor bakes the server address in; --server still wins below
                    foreach (var line in File.ReadAllLines(file))
                    {
                        var v = line.Trim();
                        if (v.Length == 0) continue;
                        if (v.StartsWith("http", StringComparison.OrdinalIgnoreCase)) c.Web = v;
                        else c.Host = v;
                    }
            }
            catch { }
            for (int i = 0; i < args.Length; i++)
            {
                // A flag that needs a value is skipped when it is the last argument.
                string a = args[i], next = i + 1 < args.Length ? args[i + 1] : null;
                if (a == "--server" && next != null) { c.Host = next; i++; }
                else if (a == "--web" && next != null) { c.Web = next; i++; }
                else if (a == "--data" && next != null) { c.DataDir = Path.GetFullPath(next); i++; }
                else if (a == "--hf" && next != null) { c.Hf = next; i++; }
                else if (a == "--portable") c.Portable = true;
                else if (a == "--no-shortcuts") c.NoShortcuts = true;
                else if (a == "--mute") c.Mute = true;
                else if (a == "--play") c.AutoPlay = true;
                else if (a == "--pass" && next != null) { c.Pass.Add(next); i++; }
                else if (a == "--en" || a == "--es" || a == "--pt" || a == "--fr") c.LangCode = a.Substring(2);
            }
            // A language flag wins for one run. Otherwise use the last one chosen, otherwise the
            // system language. Anything we don't ship just falls back to English.
            var code = args.Length > 0 && Array.Exists(args, a => a == "--en" || a == "--es" || a == "--pt" || a == "--fr")
                       ? c.LangCode : null;
            // lang.txt is read only when no language flag was given, and the language flags are
            // all lowercase codes.
            try { if (code == null && File.Exists(c.LangFile)) code = File.ReadAllText(c.LangFile).Trim().ToLowerInvariant(); } catch { }
            if (code == null) code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Passing false keeps a flag or system language from overwriting the saved lang.txt
            // choice.
            c.SetLang(code, false);
            // A saved mode is kept if it appears in either list; Mode later falls back to "auto"
            // when it is not in the current list, so "cpu" saved while UseAir is false reads as
            // "auto".
            try { if (File.Exists(c.GraphicsFile)) { var m = File.ReadAllText(c.GraphicsFile).Trim().ToLowerInvariant(); if (Array.IndexOf(GraphicsModes, m) >= 0 || Array.IndexOf(AirModes, m) >= 0) c.Graphics = m; } } catch { }
            return c;
        }
        /// <summary>
        /// English and Spanish come from the two arguments, and every other language is looked up
        /// by its English text.
        /// </summary>
        public string T(string en, string es) { return LangCode == "en" ? en : LangCode == "es" ? es : Strings.T(en); }

        private string GraphicsFile { get { return Path.Combine(DataDir, "graphics.txt"); } }
        public string[] Modes { get { return UseAir ? AirModes : GraphicsModes; } }
        public string Mode { get { return Array.IndexOf(Modes, Graphics) < 0 ? "auto" : Graphics; } }
        public void NextGraphics()
        {
            // Steps from the shown Mode, not the raw Graphics: in AirModes, "safe" is index 3, so
            // (3 + 1) % 4 gives "auto".
            int i = Array.IndexOf(Modes, Mode);
            Graphics = Modes[(i + 1) % Modes.Length];
            try { Directory.CreateDirectory(DataDir); File.WriteAllText(GraphicsFile, Graphics); } catch { }
        }
        public bool OldIntelGpu { get { return false; } }
        /// <summary>
        /// Auto becomes "safe" only when OldIntelGpu is true; any other mode passes through
        /// unchanged.
        /// </summary>
        public string EffectiveGraphics { get { return Mode == "auto" && OldIntelGpu ? "safe" : Mode; } }
        public string GraphicsName
        {
            get
            {
                // Used for the non-AIR mode list; unknown or "auto" modes show the auto label.
                if (!UseAir) return Mode == "dx12" ? "DirectX 12" : Mode == "vulkan" ? "Vulkan" : Mode == "gl" ? "OpenGL" : Mode == "safe" ? T("Safe", "Seguro") : (OldIntelGpu ? T("Auto (Safe)", "Auto (Seguro)") : T("Auto", "Auto"));
                return AirName;
            }
        }
        private string AirName
        {
            get
            {
                return Mode == "power" ? T("Power saving GPU", "GPU de ahorro") : Mode == "cpu" ? T("CPU drawing", "Dibujo por CPU") : Mode == "safe" ? T("Safe", "Seguro") : T("Auto (fast GPU)", "Auto (GPU rápida)");
            }
        }
        public void ApplyAirGpu()
        {
            try
            {
                // Power saving and safe ask for GPU preference 1, auto and cpu for 2.
                int gpu = Mode == "power" || Mode == "safe" ? 1 : 2; // 2 high performance, 1 power saving
                // A per-user DirectX preference keyed by the full AirExe path; registry errors are
                // ignored and the game still starts.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                    if (key != null) key.SetValue(AirExe, "GpuPreference=" + gpu + ";");
            }
            catch { }
        }
        public string Saves { get { return Path.Combine(DataDir, "saves"); } }
        // When set, the game is pointed at its local assets in data/.
        public bool AssetsReady { get; set; }
        public bool Mute { get; private set; }
        public bool AutoPlay { get; private set; }
    }
}
