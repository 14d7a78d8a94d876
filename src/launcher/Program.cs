using System;
using System.Threading;
using System.Windows.Forms;

namespace Dorlaria.Launcher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // its own group in the taskbar
            try { Native.SetCurrentProcessExplicitAppUserModelID("Dorlaria.Launcher"); } catch { }
            var cfg = Config.Load(args);
            // one installer at a time
            using (var mine = new Mutex(false, "DorlariaLauncher_" + cfg.DataDir.ToLowerInvariant().GetHashCode()))
            {
                bool got;
                try { got = mine.WaitOne(TimeSpan.FromSeconds(8)); }
                catch (AbandonedMutexException) { got = true; }
                if (!got) return; // an older launcher may still be closing: do not install twice
                Install.CleanOld(cfg); // not while another instance may be running out of them

                try
                {
                    if (Install.Run(cfg, args))
                        return; // the installed copy has taken over
                }
                catch (Exception e)
                {
                    MessageBox.Show(cfg.T("Dorlaria could not install itself: ", "Dorlaria no se pudo instalar: ") + e.Message,
                        "Dorlaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm(cfg, args));
            }
        }
    }
}
