using System;
using System.Security.Cryptography;
using System.Text;

namespace SoldeVex.PriveBex.Core.Security
{
    public static class SQLUtil
    {
        /// <summary>
        /// Decrypts a payroll amount stored encrypted: base64 of a 16-byte IV followed by the
        /// AES-CBC (PKCS7) cipher text, under the SHA-256 hash of the passphrase as key.
        /// </summary>
        public static string SDE(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
        }
    }
}
