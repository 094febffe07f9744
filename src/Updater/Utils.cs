using IWshRuntimeLibrary;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Updater
{
	/// <summary>
	/// Static helpers of the updater: log, request tokens, request body, 7z archives, desktop shortcut.
	/// </summary>
	public static class Utils
	{
		static readonly object log_lock = new object();
		const string letters_and_digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

		// Called from catch blocks and from the download tasks at once: never throws, one line at a time.
		public static void WriteLog(string message)
		{
			try
			{
				lock (log_lock)
				{
					System.IO.File.AppendAllText("log.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
				}
			}
			catch
			{
			}
		}

		public static string randomStringGenerator()
		{
			byte[] bytes = new byte[16];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return new string(bytes.Select(b => letters_and_digits[b % letters_and_digits.Length]).ToArray());
		}

		public static string sha256_hash(string value)
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				return string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
			}
		}

		// The request body goes out as ASCII: every character above 127 becomes its JSON escape.
		public static string Decoder(string message)
		{
			var builder = new StringBuilder();
			foreach (char c in message)
			{
				builder.Append(c > 127 ? "\\u" + ((int)c).ToString("x4") : c.ToString());
			}
			return builder.ToString();
		}

		public static List<string> GetFilesIn7z(string archivePath)
		{
			using (var archive = SevenZipArchive.Open(archivePath))
			{
				return archive.Entries.Where(entry => !entry.IsDirectory).Select(entry => entry.Key).ToList();
			}
		}

		public static void Extract7zFile(string archivePath, string destinationFolder)
		{
			using (var archive = SevenZipArchive.Open(archivePath))
			{
				archive.WriteToDirectory(destinationFolder, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
			}
		}

		// Through Windows Script Host's COM object; where there is none, the failure is logged.
		public static void CreateApplicationShortcut(string shortcutName)
		{
			try
			{
				string target = Assembly.GetEntryAssembly().Location;
				Type shellType = Type.GetTypeFromProgID("WScript.Shell", true);
				object shell = Activator.CreateInstance(shellType);
				string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutName);
				var shortcut = (IWshShortcut)shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
				shortcut.TargetPath = target;
				shortcut.WorkingDirectory = Path.GetDirectoryName(target);
				shortcut.Description = Path.GetFileNameWithoutExtension(shortcutName);
				shortcut.IconLocation = target + ",0";
				shortcut.Save();
			}
			catch (Exception ex)
			{
				WriteLog("Shortcut " + shortcutName + " not created: " + ex.Message);
			}
		}
	}
}
