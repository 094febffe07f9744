/*
 * Checks Utils against fixed results: the listing and extraction of a sample 7z archive copied
 * beside the test binaries, the lowercase hex SHA-256 of a short text, and that a JSON body passed
 * through Decoder survives ASCII encoding and parses back to the original text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Updater.Tests
{
	public class UtilsTests
	{
		static readonly string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sample.7z");

		[Fact]
		public void Archive_lists_its_files_and_unpacks_them_with_their_folders_over_old_ones()
		{
			// Separators are turned into '/' and the names sorted, so neither the archive's
			// separator nor its entry order matters; directory entries are left out, so "maps"
			// itself is not listed.
			Assert.Equal(new[] { "maps/first.txt", "maps/second.txt", "top.txt" },
				Utils.GetFilesIn7z(sample).Select(f => f.Replace('\\', '/')).OrderBy(f => f));

			string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(destination);
			// A longer old top.txt is written first: getting exactly "top\n" back shows that
			// Overwrite replaces the whole file and leaves no old tail.
			System.IO.File.WriteAllText(Path.Combine(destination, "top.txt"), "an older and longer top");
			Utils.Extract7zFile(sample, destination);
			// second.txt is found under maps, so ExtractFullPath kept the archive's folders.
			Assert.Equal("second map\n", System.IO.File.ReadAllText(Path.Combine(destination, "maps", "second.txt")));
			Assert.Equal("top\n", System.IO.File.ReadAllText(Path.Combine(destination, "top.txt")));
		}

		[Fact]
		public void Token_hash_is_the_lowercase_hex_sha256_of_the_text()
		{
			// 64 lowercase hex characters, two for each of the 32 digest bytes.
			Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Utils.sha256_hash("abc"));
		}

		[Fact]
		public void Decoder_escapes_what_ascii_cannot_carry_so_the_body_parses_back()
		{
			string text = "Maglumatlar bazasyna baglanylmady. Ýalňyşlyk";
			string body = Utils.Decoder(JsonConvert.SerializeObject(new Dictionary<string, string> { { "app", text } }));
			// Going through ASCII bytes would turn any character still above 127 into '?', so an
			// exact match proves every one was escaped.
			var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(body)));
			Assert.Equal(text, parsed["app"]);
		}
	}
}
