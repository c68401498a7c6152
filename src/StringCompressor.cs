using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PelleNex
{
    public static class StringCompressor
    {
        public static string ZipToString(string Text)
        {
            byte[] data = Encoding.UTF8.GetBytes(Text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gz.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string UnzipFromString(string Zipped)
        {
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(Zipped)))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
