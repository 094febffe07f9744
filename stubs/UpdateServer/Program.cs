// Stand-in for the update server that the updater asks (it can't be had here):
// get_update lists the files of a folder as one version, download_app serves them.
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
	public static class Program
	{
		static string folder;
		static int version;

		// Arguments: the folder to serve, the version number, the address to listen on.
		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: UpdateServer.exe <folder> <version> [address, 127.0.0.1:9393 by default]");
				Environment.Exit(2);
			}
			folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
			version = int.Parse(args[1]);
			string address = args.Length > 2 ? args[2] : "127.0.0.1:9393";
			var listener = new HttpListener();
			listener.Prefixes.Add("http://" + address + "/");
			listener.Start();
			Console.WriteLine("Serving " + folder + " as version " + version + " on http://" + address + "/");
			while (true)
			{
				var context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
		}

		static void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
			try
			{
				if (request.HttpMethod == "POST" && path == "/get_update")
				{
					byte[] answer = Encoding.UTF8.GetBytes(GetUpdate(request.Headers["Authorization"]));
					response.ContentType = "application/json";
					response.OutputStream.Write(answer, 0, answer.Length);
				}
				else if (request.HttpMethod == "GET" && path.StartsWith("/download_app/"))
				{
					DownloadApp(path.Substring("/download_app/".Length), response);
				}
				else
				{
					response.StatusCode = 404;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				response.StatusCode = 500;
			}
			Console.WriteLine(request.HttpMethod + " " + path + " " + response.StatusCode);
			response.Close();
		}

		static string GetUpdate(string token)
		{
			if (!TokenIsValid(token))
			{
				return JsonConvert.SerializeObject(new { answer = "wrong token" });
			}
			var files = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Select(file => new
			{
				name = file.FullName.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
				size = file.Length,
				modified = (long)(file.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds
			});
			return JsonConvert.SerializeObject(new { answer = "ok_ok", app = new { version, files } });
		}

		// "<token>/<name>": the file that the name gives under the served folder.
		static void DownloadApp(string tokenAndName, HttpListenerResponse response)
		{
			int slash = tokenAndName.IndexOf('/');
			if (!TokenIsValid(slash < 0 ? tokenAndName : tokenAndName.Substring(0, slash)))
			{
				response.StatusCode = 403;
				return;
			}
			string file = Path.GetFullPath(Path.Combine(folder, tokenAndName.Substring(slash + 1)));
			if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
			{
				response.StatusCode = 404;
				return;
			}
			using (var stream = File.OpenRead(file))
			{
				response.ContentLength64 = stream.Length;
				stream.CopyTo(response.OutputStream);
			}
		}

		// The token is random + sha256(random + "TOKEN_SALT") in lowercase hex.
		static bool TokenIsValid(string token)
		{
			if (token == null || token.Length <= 64)
			{
				return false;
			}
			using (SHA256 sha256 = SHA256.Create())
			{
				byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(token.Substring(0, token.Length - 64) + "TOKEN_SALT"));
				return string.Concat(hash.Select(b => b.ToString("x2"))) == token.Substring(token.Length - 64);
			}
		}
	}
}
