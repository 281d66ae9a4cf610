/*
 * Encrypts text with AES under a 256-bit key that PBKDF2 derives from a pass phrase and a fresh
 * random 16-byte salt, and decrypts the same layout. Encrypt writes salt, then IV, then ciphertext
 * into one base64 string. Decrypt splits the string at the same offsets, rebuilds the key from the
 * salt, and decrypts the rest. Both directions go through CreateAes, so the iteration count and
 * key size always match.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// AES with a key derived from the pass phrase and a random salt; the salt and IV lead the
    /// base64 text.
    /// </summary>
    public static class StringCipher
    {
        private const int SaltSize = 16;
        /// <summary>
        /// Changing this or SaltSize makes earlier ciphertext undecryptable, because Decrypt
        /// rebuilds the key with the current values.
        /// </summary>
        private const int Iterations = 1000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);

            using (Aes aes = CreateAes(passPhrase, salt))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // With AES's 128-bit block the IV is 16 bytes, so the ciphertext starts at byte 32
                // of the decoded string.
                return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] all = Convert.FromBase64String(cipherText);

            using (Aes aes = CreateAes(passPhrase, all.Take(SaltSize).ToArray()))
            {
                int blockSize = aes.BlockSize / 8;
                // 128 / 8 = 16 bytes of IV, read straight after the salt.
                aes.IV = all.Skip(SaltSize).Take(blockSize).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // 16 bytes of salt plus 16 bytes of IV puts the ciphertext start at offset 32.
                    int start = SaltSize + blockSize;
                    byte[] plain = decryptor.TransformFinalBlock(all, start, all.Length - start);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            Aes aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
                aes.Key = key.GetBytes(32);
            return aes;
        }
    }
}
