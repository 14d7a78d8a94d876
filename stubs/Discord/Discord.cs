// Stand-in for the Discord client's RPC pipe: serves discord-ipc-0, prints every frame it reads and answers
// the handshake with READY, each command with its cmd and nonce, and a ping with a pong.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace Dorlaria.Stubs
{
	static class Discord
	{
		static void Main()
		{
			var json = new JavaScriptSerializer();
			while (true)
				using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
				{
					Console.WriteLine("waiting on discord-ipc-0");
					pipe.WaitForConnection();
					try
					{
						// each frame: op and length as little-endian int32, then the UTF-8 JSON
						var head = new byte[8];
						while (Fill(pipe, head))
						{
							int op = BitConverter.ToInt32(head, 0);
							var body = new byte[BitConverter.ToInt32(head, 4)];
							if (!Fill(pipe, body)) break;
							string text = Encoding.UTF8.GetString(body);
							Console.WriteLine("op " + op + " " + text);
							if (op == 0) Send(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
							else if (op == 1)
							{
								var o = json.Deserialize<Dictionary<string, object>>(text);
								Send(pipe, 1, json.Serialize(new Dictionary<string, object> { { "cmd", o["cmd"] }, { "nonce", o["nonce"] }, { "evt", null }, { "data", new object() } }));
							}
							else if (op == 3) Send(pipe, 4, text);
							else if (op == 2) break;
						}
					}
					catch (IOException) { }
					Console.WriteLine("client left");
				}
		}

		static bool Fill(Stream s, byte[] buf)
		{
			for (int got = 0, n; got < buf.Length; got += n)
				if ((n = s.Read(buf, got, buf.Length - got)) <= 0) return false;
			return true;
		}

		static void Send(Stream s, int op, string payload)
		{
			var body = Encoding.UTF8.GetBytes(payload);
			s.Write(BitConverter.GetBytes(op), 0, 4);
			s.Write(BitConverter.GetBytes(body.Length), 0, 4);
			s.Write(body, 0, body.Length);
			s.Flush();
		}
	}
}
