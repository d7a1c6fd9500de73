// Stand-in for the maker's CryptUtil library, which can't be had here: only DecryptString, which
// reads the text that `openssl enc -aes-256-cbc -pbkdf2 -a -A -pass pass:KEY` writes.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptUtil
{
    public static class NovaCryptUtil
    {
        private const int SALT_OFFSET = 8;
        private const int SALT_SIZE = 8;
        private const int PBKDF2_ITERATIONS = 10000;

        /// <summary>
        /// cipherText is Base64 of "Salted__", an 8-byte salt and the AES-256-CBC cipher text. Key
        /// and IV are the first 48 bytes of PBKDF2-HMAC-SHA256 over the key string and the salt.
        /// </summary>
        public static string DecryptString(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[SALT_SIZE];
            Array.Copy(data, SALT_OFFSET, salt, 0, SALT_SIZE);

            using (var kdf = new Rfc2898DeriveBytes(key, salt, PBKDF2_ITERATIONS, HashAlgorithmName.SHA256))
            using (var aes = Aes.Create())
            {
                byte[] keyAndIV = kdf.GetBytes(48);
                byte[] aesKey = new byte[32];
                byte[] aesIV = new byte[16];
                Array.Copy(keyAndIV, 0, aesKey, 0, 32);
                Array.Copy(keyAndIV, 32, aesIV, 0, 16);

                int start = SALT_OFFSET + SALT_SIZE;
                using (ICryptoTransform decryptor = aes.CreateDecryptor(aesKey, aesIV))
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, start, data.Length - start);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
