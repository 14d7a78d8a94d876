using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class GameRunnerTests
	{
		static void Run(Config cfg)
		{
			var runner = new GameRunner(cfg, SystemIcons.Application, SystemIcons.Application);
			var exited = new ManualResetEvent(false);
			runner.Exited += () => exited.Set();
			runner.Start();
			// Fails if the game has not exited within 30 seconds.
			Assert.True(exited.WaitOne(30000));
		}

		[Fact]
		public void The_player_build_gets_the_server_the_saves_the_mode_and_the_swf_last()
		{
			string data = Stands.NewFolder();
			Stands.CopyGame(data, "player/dorlaria-player.exe");
			Stands.Put(data, "game/WebMain.swf", "swf");
			Stands.Put(data, "graphics.txt", "safe");
			Run(Config.Load(new[] { "--data", data, "--server", "127.0.0.1", "--mute", "--pass", "-Pdebug=1" }));

			string args = Stands.GameArgs(Path.Combine(data, "game"));
			// The server given by --server is expected to be allowed on port 2050, both by name
			// and as localhost.
			Assert.Contains("--socket-allow\n127.0.0.1:2050\n--socket-allow\nlocalhost:2050\n", args);
			Assert.Contains("--save-directory\n" + Path.Combine(data, "saves") + "\n", args);
			Assert.Contains("--volume\n0\n", args);
			// The player build is expected to turn the saved "safe" mode into gl with low quality
			// and low power.
			Assert.Contains("--graphics\ngl\n--quality\nlow\n--power\nlow\n", args);
			// The pass-through arguments are expected to come just before the swf path, which must
			// be last.
			Assert.EndsWith("\n-Pdebug=1\n" + Path.Combine(data, "game", "WebMain.swf"), args);
		}

		[Fact]
		public void The_air_build_gets_the_presence_file_and_cpu_drawing()
		{
			string data = Stands.NewFolder(), presence = Path.Combine(data, "presence.json");
			Stands.CopyGame(data, "game/Dorlaria.exe");
			Stands.Put(data, "graphics.txt", "cpu");
			Run(Config.Load(new[] { "--data", data }));

			string args = Stands.GameArgs(Path.Combine(data, "game"));
			Assert.Contains("-Ppresence=" + presence + "\n", args);
			Assert.Contains("-Pgpu=0", args);
			// The runner is expected to write the presence file with the menu state for the AIR
			// build.
			Assert.Equal("{\"menu\":true}", File.ReadAllText(presence));
		}
	}
}
