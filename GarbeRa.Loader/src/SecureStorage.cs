using System;
using System.Security.Cryptography;
using System.Text;

namespace GarbeRa
{
    /// <summary>
    /// Keeps the signed-in email and tokens encrypted while they sit in memory. Nothing it
    /// encrypts is written anywhere, so the AES key is random per process and never leaves it.
    /// Encrypt returns Base64 of IV + ciphertext; Decrypt takes that Base64 back.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly byte[] Key = CreateKey();

        private static byte[] CreateKey()
        {
            byte[] key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            return key;
        }

        public static string Encrypt(string plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain);
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        public static string Decrypt(string base64)
        {
            byte[] data = Convert.FromBase64String(base64);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
