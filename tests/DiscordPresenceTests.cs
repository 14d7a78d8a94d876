/*
 * Takes the place of the Discord client by owning the pipe discord-ipc-0. It checks that
 * DiscordPresence, given a presence file and a client id, first sends a handshake frame and then a
 * SET_ACTIVITY command built from the file's boss, phase and party fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class DiscordPresenceTests
	{
		static KeyValuePair<int, string> Frame(Stream s)
		{
			var head = new byte[8];
			for (int got = 0; got < 8; ) got += s.Read(head, got, 8 - got);
			var body = new byte[BitConverter.ToInt32(head, 4)];
			for (int got = 0; got < body.Length; ) got += s.Read(body, got, body.Length - got);
			return new KeyValuePair<int, string>(BitConverter.ToInt32(head, 0), Encoding.UTF8.GetString(body));
		}

		[Fact]
		public void A_boss_fight_reaches_discord_as_an_activity()
		{
			string file = Stands.Put(Stands.NewFolder(), "presence.json",
				"{\"boss\":\"Ashen Warden\",\"phase\":\"phase ii\",\"place\":\"Ashen Gate\",\"party\":3,\"cap\":4}");
			// The server end is made before presence.Start so that the presence finds the pipe
			// when it connects; only one instance is allowed.
			using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
			{
				var presence = new DiscordPresence(file, 1234);
				presence.Start();
				try
				{
					var frames = new KeyValuePair<int, string>[2];
					// The reads run on a background thread so that Join can cap the wait at 30
					// seconds and a stalled read cannot hold the test open.
					var talk = new Thread(() => { pipe.WaitForConnection(); frames[0] = Frame(pipe); frames[1] = Frame(pipe); }) { IsBackground = true };
					talk.Start();
					Assert.True(talk.Join(30000));
					Assert.Equal(0, frames[0].Key);
					Assert.Contains("\"client_id\":", frames[0].Value);

					Assert.Equal(1, frames[1].Key);
					var set = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(frames[1].Value);
					Assert.Equal("SET_ACTIVITY", set["cmd"]);
					var activity = (Dictionary<string, object>)((Dictionary<string, object>)set["args"])["activity"];
					Assert.Equal("Fighting Ashen Warden", activity["details"]);
					// "phase ii" is expected to come out as "Phase II"; only the start of state is
					// checked.
					Assert.StartsWith("Phase II", (string)activity["state"]);
					// A party of 3 with a cap of 4 is expected as the size pair [3, 4].
					Assert.Equal(new object[] { 3, 4 }, (IEnumerable)((Dictionary<string, object>)activity["party"])["size"]);
				}
				finally { presence.Stop(); }
			}
		}
	}
}
