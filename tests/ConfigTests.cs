/*
 * Checks how Config.Load reads flags, the files it keeps in the data folder and the thread's UI
 * culture, and how NextLang and NextGraphics save a choice that a later Load reads back. Each test
 * builds its Config through Load, which points it at the test's own data folder.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class ConfigTests
	{
		/// <summary>
		/// xUnit makes a new ConfigTests for each test, so every test gets its own empty data
		/// folder and a choice saved by one test cannot reach another.
		/// </summary>
		readonly string _data = Stands.NewFolder();

		Config Load(params string[] args)
		{
			// --data goes first and the test's flags follow it.
			var all = new List<string> { "--data", _data };
			all.AddRange(args);
			return Config.Load(all.ToArray());
		}

		[Fact]
		public void Load_reads_every_flag()
		{
			var c = Load("--server", "game.test", "--web", "http://site.test/", "--hf", "hf1", "--portable", "--no-shortcuts",
				"--mute", "--play", "--pass", "-Pa=1", "--pass", "-Pb=2", "--fr");
			Assert.Equal("game.test", c.Host);
			Assert.Equal("http://site.test", c.BaseUrl);
			Assert.Equal(_data, c.DataDir);
			Assert.Equal("hf1", c.Hf);
			Assert.True(c.Portable && c.NoShortcuts && c.Mute && c.AutoPlay);
			Assert.Equal(new[] { "-Pa=1", "-Pb=2" }, c.Pass);
			Assert.Equal("fr", c.LangCode);
		}

		[Fact]
		public void BaseUrl_is_the_website_or_else_the_server_on_the_http_port()
		{
			// With neither --server nor --web the default website is expected; with --web set to
			// empty, the URL falls back to the server name on port 8080.
			Assert.Equal("https://game-site.example", Load().BaseUrl);
			Assert.Equal("http://game.test:8080", Load("--server", "game.test", "--web", "").BaseUrl);
		}

		[Fact]
		public void The_language_comes_from_the_flag_then_lang_txt_then_the_system()
		{
			// The culture is put back in finally because tests in this run share the thread
			// setting and run one at a time.
			var ui = Thread.CurrentThread.CurrentUICulture;
			try
			{
				Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
				Assert.Equal("fr", Load().LangCode);
				File.WriteAllText(Path.Combine(_data, "lang.txt"), "es");
				Assert.Equal("es", Load().LangCode);
				Assert.Equal("pt", Load("--pt").LangCode);
				File.WriteAllText(Path.Combine(_data, "lang.txt"), "de");
				// Even with the system on fr-FR, an unknown lang.txt gives en, not the system's
				// fr.
				Assert.Equal("en", Load().LangCode);   // not shipped
			}
			finally { Thread.CurrentThread.CurrentUICulture = ui; }
		}

		[Fact]
		public void NextLang_cycles_the_languages_and_the_next_start_keeps_the_choice()
		{
			var c = Load("--en");
			var seen = new List<string>();
			// Starting from en, four steps go es, pt, fr and back to en, so the cycle has four
			// languages.
			for (int i = 0; i < 4; i++) { c.NextLang(); seen.Add(c.LangCode); }
			Assert.Equal(new[] { "es", "pt", "fr", "en" }, seen);
			c.NextLang();
			// A fresh Load with no language flag reading es shows that NextLang saved the choice
			// in the data folder.
			Assert.Equal("es", Load().LangCode);
		}

		[Fact]
		public void NextGraphics_cycles_the_modes_of_the_build_in_use_and_the_next_start_keeps_the_choice()
		{
			var c = Load();
			var seen = new List<string>();
			// A full turn over GraphicsModes ends on auto, where a Config with no graphics.txt
			// starts.
			foreach (var unused in Config.GraphicsModes) { c.NextGraphics(); seen.Add(c.Mode); }
			Assert.Equal(new[] { "dx12", "vulkan", "gl", "safe", "auto" }, seen);
			c.NextGraphics();
			Assert.Equal("dx12", Load().Mode);

			// Modes are cycled within the list of the build in use, so switching to AIR mid-cycle
			// makes the next step start over.
			c.UseAir = true;   // dx12 is no AIR mode: the cycle starts again from auto
			seen.Clear();
			foreach (var unused in Config.AirModes) { c.NextGraphics(); seen.Add(c.Mode); }
			Assert.Equal(new[] { "power", "cpu", "safe", "auto" }, seen);
			c.NextGraphics();
			var next = Load();
			// UseAir is set before reading Mode because the saved mode is read against the AIR
			// list.
			next.UseAir = true;
			Assert.Equal("power", next.Mode);
		}

		[Fact]
		public void T_answers_in_the_chosen_language()
		{
			Assert.Equal("PLAY", Load("--en").T("PLAY", "JUGAR"));
			Assert.Equal("JUGAR", Load("--es").T("PLAY", "JUGAR"));
			// For pt neither given text is used; the Portuguese comes from the language file, as
			// LangTests checks.
			Assert.Equal("JOGAR", Load("--pt").T("PLAY", "JUGAR"));
		}
	}
}
