using System;
using System.Security.Cryptography;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// Values stored encrypted (e.g. data store passwords): base64 of a 16-byte IV followed by the
    /// AES-256-CBC cipher text (PKCS7 padding) of the UTF-8 text. The AES key is the SHA-256 hash
    /// of the key text, so `openssl enc -aes-256-cbc -K &lt;sha256 hex&gt; -iv &lt;hex&gt;` writes the same.
    /// </summary>
    public static class Crypto
    {
        public static string Decrypt(string cipher, string key)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return "";
            }
            byte[] data = Convert.FromBase64String(cipher);
            if (data.Length < 32)
            {
                throw new CryptographicException("The encrypted value is too short.");
            }
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
