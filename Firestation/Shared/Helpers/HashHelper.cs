/*
 * Computes the SHA-256 digest of a string's UTF-8 bytes and returns it as 64 lowercase hex
 * characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Firestation.Shared.Helpers
{
    public static class HashHelper
    {
        public static string GetSha256Hash(string input)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                var data = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sBuilder = new StringBuilder();

                for (var i = 0; i < data.Length; i++)
                {
                    // "x2" writes each byte as two zero-padded lowercase hex digits, so the byte
                    // 0x0A becomes "0a".
                    sBuilder.Append(data[i].ToString("x2"));
                }

                return sBuilder.ToString();
            }
        }
    }
}
