// Stand-in for the game client, both builds the launcher starts (player/dorlaria-player.exe and game/Dorlaria.exe):
// it appends its arguments, one a line, and a blank line to game.log in its working folder, then stays up
// for DORLARIA_GAME_SECONDS seconds (30 when unset).
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Dorlaria.Stubs
{
	static class Game
	{
		static void Main(string[] args)
		{
			var log = new StringBuilder();
			foreach (var a in args) log.Append(a).Append('\n');
			File.AppendAllText("game.log", log.Append('\n').ToString());
			int seconds;
			if (!int.TryParse(Environment.GetEnvironmentVariable("DORLARIA_GAME_SECONDS"), out seconds)) seconds = 30;
			Thread.Sleep(seconds * 1000);
		}
	}
}
