/*
 * Runs Updater against a GameSite holding published files. It checks that LoadManifest reads the
 * version and file list, and that Outdated lists only the files that are missing or whose content
 * differs. It also checks that Download reports progress up to 1.0 and refuses a file whose bytes
 * no longer match the manifest's sha.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class UpdaterTests
	{
		[Fact]
		public void Downloads_only_the_missing_and_the_changed_files()
		{
			using (var site = new Site())
			{
				site.Publish("game/WebMain.swf", "swf");
				site.Publish("game/data/xmls.bin", "xmls");
				site.Publish("game/data/textures.bin", "textures");
				string data = Stands.NewFolder();
				Stands.Put(data, "game/WebMain.swf", "swf");
				// Same file name with other content, so it must count as changed.
				Stands.Put(data, "game/data/xmls.bin", "old xmls");
				var updater = new Updater(Config.Load(new[] { "--data", data, "--web", site.Url }));

				var m = updater.LoadManifest();
				Assert.Equal("1.2.3", m.Version);
				Assert.Equal(3, m.Files.Count);
				var queue = updater.Outdated();
				// The order of the queue is not relied on, so the paths are sorted before
				// comparing.
				Assert.Equal(new[] { "game/data/textures.bin", "game/data/xmls.bin" }, queue.Select(e => e.Path).OrderBy(p => p));
				double last = 0;
				updater.Download(queue, (text, p) => last = p);
				// The last progress value reported must be 1.0.
				Assert.Equal(1.0, last);
				Assert.Empty(updater.Outdated());
				Assert.Equal("xmls", File.ReadAllText(Path.Combine(data, "game", "data", "xmls.bin")));
			}
		}

		[Fact]
		public void A_download_that_does_not_match_its_sha_is_refused_and_left_out()
		{
			using (var site = new Site())
			{
				site.Publish("game/WebMain.swf", "swf");
				string data = Stands.NewFolder();
				var updater = new Updater(Config.Load(new[] { "--data", data, "--web", site.Url }));
				updater.LoadManifest();
				// Republished after the manifest was read, so the bytes served no longer match the
				// listed sha.
				site.Publish("game/WebMain.swf", "changed since");

				var ex = Assert.Throws<IOException>(() => updater.Download(updater.Outdated(), (text, p) => { }));
				Assert.Contains("checksum", ex.Message);
				// Nothing may be left behind, not even a partial file.
				Assert.Empty(Directory.GetFiles(data, "*", SearchOption.AllDirectories));
			}
		}
	}
}
