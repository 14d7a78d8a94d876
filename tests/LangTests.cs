/*
 * Checks Lang. When several JSON texts are loaded, a later text wins for the same key. A key
 * holding {mb} matches any text in that place and carries it into the translation, and an unknown
 * key comes back unchanged. Embedded gives the launcher's built-in pt and fr files.
 */
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class LangTests
	{
		[Fact]
		public void T_finds_exact_and_template_keys_and_reads_json_escapes()
		{
			var l = new Lang();
			l.Load("{\"Two\\nlines\": \"Say \\\"caf\\u00e9\\\"\", \"Downloading {mb} MB...\": \"Baixando {mb} MB...\", \"Hello\": \"Ola\"}", "{\"Hello\": \"Oi\"}");
			Assert.Equal("Say \"café\"", l.T("Two\nlines"));
			// The {mb} slot matches "12.5", which is put into the Portuguese text.
			Assert.Equal("Baixando 12.5 MB...", l.T("Downloading 12.5 MB..."));
			Assert.Equal("Oi", l.T("Hello"));      // the later file wins
			Assert.Equal("Unknown", l.T("Unknown"));
		}

		[Fact]
		public void The_embedded_pt_and_fr_files_translate_the_launcher()
		{
			var pt = new Lang();
			pt.Load(Lang.Embedded("pt"));
			Assert.Equal("JOGAR", pt.T("PLAY"));
			Assert.Equal("Baixando 3.0 MB...", pt.T("Downloading 3.0 MB..."));
			var fr = new Lang();
			fr.Load(Lang.Embedded("fr"));
			Assert.Equal("JOUER", fr.T("PLAY"));
		}
	}
}
