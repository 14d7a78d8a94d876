/*
 * Runs the built Dorlaria.exe under mono as a separate process and checks the data folder and the
 * site's output. One test covers download, a single automatic game start and the heartbeat ping.
 * The other covers a first run that installs itself and hands over to the launcher the manifest
 * lists.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	// The launcher as its users run it, under the test's X display, against the website stand-in.
	public class LauncherRunTests
	{
		static Process Launcher(params string[] args)
		{
			// The launcher's path is the first argument to mono, and Quote joins everything into
			// one command line.
			var all = new string[args.Length + 1];
			all[0] = Stands.Built("Dorlaria.exe");
			args.CopyTo(all, 1);
			return Process.Start(new ProcessStartInfo("mono", Install.Quote(all)) { UseShellExecute = false });
		}

		[Fact]
		public void Play_downloads_the_game_and_starts_it_once_by_itself()
		{
			using (var site = new Site())
			{
				site.Publish("game/WebMain.swf", "swf");
				Stands.CopyGame(site.Folder, "launcher/files/player/dorlaria-player.exe");
				string pt = Stands.Put(site.Folder, "lang/pt.json", "{\"Welcome\": \"Bem-vindo\"}");
				string data = Stands.NewFolder(), id = Path.Combine(data, "install.id");
				var launcher = Launcher("--portable", "--data", data, "--web", site.Url, "--play", "--pt");
				try
				{
					// The game writing its log means the download finished and play started.
					Stands.WaitFor(() => File.Exists(Path.Combine(data, "game", "game.log")));
					// A separate Updater on the same folder finding nothing outdated shows that
					// every listed file arrived whole.
					var updater = new Updater(Config.Load(new[] { "--data", data, "--web", site.Url }));
					updater.LoadManifest();
					Assert.Empty(updater.Outdated());
					string args = Stands.GameArgs(Path.Combine(data, "game"));
					Assert.Contains("--save-directory\n", args);
					Assert.Contains("-Plang=pt\n", args);
					Assert.Contains("-Pweb=" + site.Url + "\n", args);
					Assert.EndsWith("\n" + Path.Combine(data, "game", "WebMain.swf"), args);
					// The site's lang/pt.json is expected to be copied into the data folder's lang
					// folder.
					Assert.Equal(File.ReadAllText(pt), File.ReadAllText(Path.Combine(data, "lang", "pt.json")));
					// the heartbeat
					Stands.WaitFor(() => File.Exists(id) && site.Output.Contains("ping id=" + File.ReadAllText(id)));
				}
				finally { launcher.Kill(); }
			}
		}

		[Fact]
		public void Installs_itself_then_swaps_in_the_launcher_that_the_site_lists()
		{
			using (var site = new Site())
			{
				// the game stand-in published as the launcher: once swapped in and started, it notes its arguments
				Stands.CopyGame(site.Folder, "launcher/files/Dorlaria.exe");
				string data = Stands.NewFolder();
				var first = Launcher("--data", data, "--web", site.Url);
				// The first launcher must exit on its own with code 0 within 60 seconds after
				// handing over.
				Assert.True(first.WaitForExit(60000));
				Assert.Equal(0, first.ExitCode);

				Stands.WaitFor(() => File.Exists(Path.Combine(data, "game.log")));
				Assert.Contains("--web\n" + site.Url, Stands.GameArgs(data));
				// The running launcher is kept as Dorlaria.old.exe, and Dorlaria.exe in the data
				// folder now holds the bytes that were published.
				Assert.Equal(File.ReadAllBytes(Stands.Built("Dorlaria.exe")), File.ReadAllBytes(Path.Combine(data, "Dorlaria.old.exe")));
				Assert.Equal(File.ReadAllBytes(Stands.Built("dorlaria-player.exe")), File.ReadAllBytes(Path.Combine(data, "Dorlaria.exe")));
			}
		}
	}
}
