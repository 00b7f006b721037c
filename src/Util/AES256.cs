using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EldeTra.Util
{
    /// <summary>
    /// AES-256-CBC for the saved password: a random IV is stored before the cipher text, and the
    /// whole is Base64.
    /// </summary>
    public class AES256
    {
        private static byte[] Key()
        {
            using (var sha = SHA256.Create())
            {
                // SHA-256 always gives 32 bytes, so the key fits AES-256 whatever the length of
                // Global.HostKey.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Global.HostKey));
            }
        }

        public static string EncryptString(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    // The IV goes first in the clear; DecryptString reads the first block back as
                    // the IV.
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var data = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(data, 0, data.Length);
                    }
                    // Read after the CryptoStream is disposed, because disposing writes the final
                    // padded block; ToArray still works on the closed MemoryStream.
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public static string DecryptString(string cipherText)
        {
            // Text that is not Base64 throws FormatException, and nothing here catches it.
            var data = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                // BlockSize is 128 bits, so the IV is 16 bytes; shorter input throws from
                // Array.Copy, and a wrong key or altered data may throw CryptographicException.
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var input = new MemoryStream(data, iv.Length, data.Length - iv.Length))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
