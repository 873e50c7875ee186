/*
 * Small gzip helpers: one checks an Accept-Encoding header for gzip, and the other inflates a gzip
 * byte array and reads it as UTF-8 text.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Core.Helpers
{
    public static class CompressHelper
    {
        public enum TextEncoding { UTF8 }

        public static bool IsGZipSupported(string acceptEncoding)
        {
            // The test ignores case, and a null or empty header counts as no gzip.
            return !string.IsNullOrEmpty(acceptEncoding) && acceptEncoding.ToLower().Contains("gzip");
        }

        public static string GZipDecompressToString(byte[] data, TextEncoding encoding)
        {
            using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var text = new StreamReader(zip, Encoding.UTF8))
                return text.ReadToEnd();
        }
    }
}
