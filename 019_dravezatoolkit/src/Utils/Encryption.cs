/*
 * Encrypt draws a random IV on each call, so the same text gives different outputs, and Decrypt
 * reads the IV back from the first block of the decoded bytes. Key is the SHA-256 hash of a fixed
 * string, 32 bytes, so AES runs with a 256-bit key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace draveza.toolkit.Utils
{
    /// <summary>
    /// Symmetric encryption of a text (AES, a fresh IV before the cipher text, all in Base64).
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("draveza.toolkit.Utils.Encryption"));

        public static string Encrypt(string text)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            aes.GenerateIV();
            // This is CBC with the default PKCS7 padding: a 5-byte text fills one 16-byte block,
            // so the output is 32 bytes, or 44 Base64 characters.
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            var result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return Convert.ToBase64String(result);
        }

        public static string Decrypt(string encryptedText)
        {
            var data = Convert.FromBase64String(encryptedText);
            using var aes = Aes.Create();
            aes.Key = Key;
            var iv = data.AsSpan(0, aes.BlockSize / 8).ToArray();
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(iv.Length), iv));
        }
    }
}
