using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The game stand-in, the pipe discord-ipc-0 and DORLARIA_GAME_SECONDS are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorlaria.Launcher.Tests
{
	// What the tests share: fresh folders, the programs built beside the tests, and the website stand-in.
	static class Stands
	{
		static Stands() { Environment.SetEnvironmentVariable("DORLARIA_GAME_SECONDS", "0"); }

		public static string NewFolder()
		{
			// A GUID in the "N" format gives 32 hex digits with no dashes, so every call makes a
			// new folder.
			string d = Path.Combine(Path.GetTempPath(), "dorlaria-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			return d;
		}

		public static string Built(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }

		public static string Put(string folder, string path, string text)
		{
			string file = Path.Combine(folder, path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
			return file;
		}

		public static void CopyGame(string folder, string path)
		{
			File.Copy(Built("dorlaria-player.exe"), Put(folder, path, ""), true);
		}

		// the arguments of the game stand-in's last start, one a line
		public static string GameArgs(string dir)
		{
			// Each start logs its arguments and then a blank line, so starts are split on "\n\n"
			// after the final newlines are trimmed. For example "a\nb\n\nc\n\n" becomes ["a\nb",
			// "c"], and the result "c" has no trailing newline.
			var runs = File.ReadAllText(Path.Combine(dir, "game.log")).TrimEnd('\n').Split(new[] { "\n\n" }, StringSplitOptions.None);
			return runs[runs.Length - 1];
		}

		public static void WaitFor(Func<bool> done)
		{
			// Polls every 200 ms and fails the test after 60 seconds.
			for (var t = Stopwatch.StartNew(); !done(); Thread.Sleep(200))
				Assert.True(t.Elapsed.TotalSeconds < 60, "timed out");
		}
	}

	// stubs/GameSite serving a fresh folder on a free loopback port
	sealed class Site : IDisposable
	{
		public readonly string Folder = Stands.NewFolder();
		public readonly string Url;
		readonly Process _process;
		readonly StringBuilder _out = new StringBuilder();

		public Site()
		{
			Stands.Put(Folder, "launcher/version.txt", "1.2.3");
			Directory.CreateDirectory(Path.Combine(Folder, "launcher", "files"));
			// Port 0 makes the system pick a free port; the listener stops at once so that
			// GameSite can bind that port.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Url = "http://127.0.0.1:" + port;
			_process = Process.Start(new ProcessStartInfo("mono", Install.Quote(new[] { Stands.Built("GameSite.exe"), Folder, port.ToString() }))
			{
				UseShellExecute = false, RedirectStandardOutput = true
			});
			// Output lines arrive on another thread, so the builder is only touched under its
			// lock.
			_process.OutputDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			// The tests wait for the "serving" line so that the listener has started before any
			// request.
			Stands.WaitFor(() => Output.Contains("serving"));
		}

		public string Output { get { lock (_out) return _out.ToString(); } }

		public string Publish(string path, string text) { return Stands.Put(Folder, "launcher/files/" + path, text); }

		/// <summary>
		/// Kill throws InvalidOperationException when the process has already exited.
		/// </summary>
		public void Dispose() { try { _process.Kill(); } catch (InvalidOperationException) { } }
	}
}
