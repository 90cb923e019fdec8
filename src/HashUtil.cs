/*
 * Streams the file through SHA-256 and returns the 32-byte digest as a 64-character lowercase hex
 * string, two digits per byte.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace melritec
{
    public static class HashUtil
    {
        public static string SHA256FileHex(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
