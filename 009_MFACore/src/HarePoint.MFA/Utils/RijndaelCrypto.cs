using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// Encrypts text with a key (Rijndael, 256-bit key from the key's SHA-256, a fresh IV before the cipher text), as Base64.
    /// </summary>
    public static class RijndaelCrypto
    {
        public static string EncryptString(string key, string text)
        {
            using (RijndaelManaged rijndael = Create(key))
            {
                rijndael.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(rijndael.IV, 0, rijndael.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        crypto.Write(plain, 0, plain.Length);
                    }

                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public static string DescryptString(string key, string cipherText)
        {
            byte[] cipher = Convert.FromBase64String(cipherText);
            using (RijndaelManaged rijndael = Create(key))
            {
                byte[] iv = new byte[rijndael.BlockSize / 8];
                Array.Copy(cipher, iv, iv.Length);
                rijndael.IV = iv;
                using (MemoryStream input = new MemoryStream(cipher, iv.Length, cipher.Length - iv.Length))
                using (CryptoStream crypto = new CryptoStream(input, rijndael.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static RijndaelManaged Create(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return new RijndaelManaged { Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key)), Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
            }
        }
    }
}
