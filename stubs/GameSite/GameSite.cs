// Stand-in for the game's website: serves a folder on http://127.0.0.1:<port>/ the way the launcher reads the site.
// The manifest is made afresh at each request from <folder>/launcher/files/; the ping is printed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dorlaria.Stubs
{
	static class GameSite
	{
		static void Main(string[] args)
		{
			string root = Path.GetFullPath(args[0]);
			int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
			var http = new HttpListener();
			http.Prefixes.Add("http://127.0.0.1:" + port + "/");
			http.Start();
			Console.WriteLine("serving " + root + " on http://127.0.0.1:" + port + "/");
			while (true)
			{
				var ctx = http.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Serve(ctx, root); });
			}
		}

		static void Serve(HttpListenerContext ctx, string root)
		{
			string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
			byte[] body = null;
			try
			{
				if (path == "/launcher/manifest.txt") body = Encoding.UTF8.GetBytes(Manifest(root));
				else if (path == "/launcher/ping")
				{
					Console.WriteLine("ping id=" + ctx.Request.QueryString["id"] + " playing=" + ctx.Request.QueryString["playing"]);
					body = new byte[0];
				}
				else
				{
					string file = Path.Combine(root, path.TrimStart('/'));
					if (File.Exists(file)) body = File.ReadAllBytes(file);
				}
			}
			catch (Exception ex) { Console.WriteLine(ex.Message); }
			ctx.Response.StatusCode = body == null ? 404 : 200;
			Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + ctx.Response.StatusCode);
			try
			{
				if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
			catch (Exception) { }   // the client went away
		}

		// version, then the launcher's own line, then one line a file, as Manifest.Parse reads them
		static string Manifest(string root)
		{
			string files = Path.Combine(root, "launcher", "files");
			var s = new StringBuilder("version " + File.ReadAllText(Path.Combine(root, "launcher", "version.txt")).Trim() + "\n");
			foreach (var f in Directory.GetFiles(files, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				string rel = f.Substring(files.Length + 1).Replace('\\', '/');
				s.Append(rel == "Dorlaria.exe" ? "launcher " : "file ").Append(Sha256(f)).Append(' ')
					.Append(new FileInfo(f).Length).Append(' ').Append(rel).Append('\n');
			}
			return s.ToString();
		}

		static string Sha256(string file)
		{
			using (var h = SHA256.Create())
				return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
		}
	}
}
