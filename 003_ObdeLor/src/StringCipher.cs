/*
 * Encrypt draws a fresh salt, lets CreateAes derive the AES key and the MAC key from passphrase
 * and salt, then writes salt, IV, cipher text and tag into one buffer. Decrypt reads the salt
 * back, derives the same two keys the same way, checks the tag over everything before it, and only
 * then decrypts. Both directions depend on CreateAes handing out the two keys in the same order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace ObdeLor
{
    /// <summary>
    /// Passphrase-keyed AES with an HMAC-SHA256 tag: both keys come from the passphrase through
    /// PBKDF2 with a random salt, and salt, IV, cipher text and tag travel together as one Base64
    /// string that fits a varchar column. Decrypt with another passphrase throws
    /// CryptographicException.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>
        /// Salt length written first; Decrypt reads exactly this many bytes back, so changing it
        /// breaks all stored values.
        /// </summary>
        private const int SaltSize = 16;
        private const int TagSize = 32;
        private const int Iterations = 1000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            byte[] macKey;
            // The Aes instance comes with a random IV, so encrypting one text twice gives
            // different output even apart from the salt.
            using (Aes aes = CreateAes(passPhrase, salt, out macKey))
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(salt, 0, salt.Length);
                ms.Write(aes.IV, 0, aes.IV.Length);
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                ms.Write(cipher, 0, cipher.Length);
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    // The tag covers salt, IV and cipher text together. For a 3-byte plain text
                    // that is 16 + 16 + 16 = 48 bytes, then 32 tag bytes make 80 bytes, or 108
                    // Base64 characters.
                    byte[] body = ms.ToArray();
                    ms.Write(hmac.ComputeHash(body), 0, TagSize);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            // Anything shorter than salt, a 16-byte IV and the tag (64 bytes) is rejected before
            // the array is sliced.
            if (all.Length < SaltSize + 16 + TagSize)
                throw new CryptographicException("The cipher text is too short.");
            byte[] salt = new byte[SaltSize];
            Array.Copy(all, salt, SaltSize);
            byte[] macKey;
            using (Aes aes = CreateAes(passPhrase, salt, out macKey))
            {
                int bodyLength = all.Length - TagSize;
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    byte[] tag = hmac.ComputeHash(all, 0, bodyLength);
                    int diff = 0;
                    // Every tag byte is compared and the differences are OR-ed together, so the
                    // loop does not stop early at the first mismatch.
                    for (int i = 0; i < TagSize; i++)
                        diff |= tag[i] ^ all[bodyLength + i];
                    if (diff != 0)
                        throw new CryptographicException("The passphrase does not fit the cipher text.");
                }
                byte[] iv = new byte[16];
                Array.Copy(all, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                int start = SaltSize + iv.Length;
                // The cipher text lies between the IV and the tag; with the 80-byte example, start
                // is 32 and the length is 48 - 32 = 16.
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(all, start, bodyLength - start));
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt, out byte[] macKey)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                // Successive GetBytes calls continue one PBKDF2 stream, so the first 32 bytes are
                // the AES key and the next 32 the MAC key; swapping these calls would make every
                // existing tag fail.
                aes.Key = key.GetBytes(32);
                macKey = key.GetBytes(32);
            }
            return aes;
        }
    }
}
