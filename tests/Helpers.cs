/*
 * Provides small blocking helpers for the tests: fetch a URL as text, get the lowercase hex MD5 of
 * bytes, write a file after creating its folder, and read the text of a zip's single entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Ionic.Zip;

namespace Tests
{
    static class Helpers
    {
        public static string Get(string url)
        {
            using (HttpClient client = new HttpClient())
                return client.GetStringAsync(url).Result;
        }

        public static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>The text of the one entry of a zip</summary>
        public static string Unzip(byte[] zip)
        {
            using (ZipFile file = ZipFile.Read(new MemoryStream(zip)))
            using (StreamReader reader = new StreamReader(file.Entries.Single().OpenReader()))
                return reader.ReadToEnd();
        }
    }
}
