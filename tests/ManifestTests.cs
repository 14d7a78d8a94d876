/*
 * Checks Manifest.Parse on text like the site's manifest. Version, launcher and file lines are
 * read; comments, blank lines and unknown keywords are skipped. Any file path that climbs out of
 * or is rooted outside the data folder is refused, and the signature reflects each file's sha.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class ManifestTests
	{
		[Fact]
		public void Parse_reads_the_version_the_launcher_and_the_files_and_skips_the_rest()
		{
			// Includes a CRLF line ending, a mixed-case sha that is expected in lowercase ("AB12"
			// gives "ab12"), and a path with a space that must stay whole.
			var m = Manifest.Parse("# made by the site\n\nversion 1.2 beta\r\nlauncher AB12 10 Dorlaria.exe\nfile cd 3 game/WebMain.swf\nmirror x y z\nfile ef 4 game/data/two words.bin\n");
			Assert.Equal("1.2 beta", m.Version);
			Assert.Equal("ab12", m.Launcher.Sha256);
			Assert.Equal(10, m.Launcher.Size);
			Assert.Equal("Dorlaria.exe", m.Launcher.Path);
			Assert.Equal(new[] { "game/WebMain.swf", "game/data/two words.bin" }, m.Files.Select(e => e.Path));
			Assert.Equal(3, m.Files[0].Size);
		}

		[Fact]
		public void Parse_refuses_a_path_that_leaves_the_data_folder()
		{
			// A parent-folder climb, a drive path and a rooted path must each throw.
			foreach (var path in new[] { "../up.exe", "C:/x.exe", "/etc/x" })
				Assert.Throws<InvalidDataException>(() => Manifest.Parse("file ab 1 " + path));
		}

		[Fact]
		public void Signature_changes_when_one_file_changes()
		{
			// The two manifests differ in a single sha only.
			Assert.NotEqual(Manifest.Parse("file ab 1 a\nfile cd 1 b").Signature, Manifest.Parse("file ab 1 a\nfile ce 1 b").Signature);
		}
	}
}
