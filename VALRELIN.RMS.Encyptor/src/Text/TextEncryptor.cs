/*
 * Encrypts and decrypts strings with AES under a fixed key, producing Base64 text. Encrypt uses
 * the random IV that Aes.Create generates, writes the UTF-8 ciphertext, and prepends that IV.
 * Decrypt splits the first 16 bytes back off as the IV. Neither side sets mode or padding, so both
 * rely on the Aes defaults of CBC and PKCS7.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace VALRELIN.RMS.Encyptor.Text
{
    internal class TextEncryptor
    {
        /// <summary>
        /// Its UTF-8 bytes become the AES key, so they must be 16, 24 or 32 bytes long or
        /// CreateEncryptor throws.
        /// </summary>
        private readonly string _key = "REPLACE_WITH_32_CHAR_SECRET_KEY!";
        private string _text;
        internal string Encrypt(string text)
        {
            try
            {
                var keyByts = System.Text.Encoding.UTF8.GetBytes(_key);
                using (Aes aesAlg = Aes.Create())
                {
                    // The IV passed here is the same one read again below, so the stored prefix
                    // matches what encrypted the data.
                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(keyByts, aesAlg.IV))
                    {
                        byte[] encrypted;

                        using (MemoryStream msEncrypt = new MemoryStream())
                        {
                            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                            {
                                using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                                {
                                    swEncrypt.Write(text);
                                }

                            }

                            // Disposing the writer closed the CryptoStream and flushed the padded
                            // last block; ToArray still works on the closed MemoryStream.
                            var iv = aesAlg.IV;

                            encrypted = msEncrypt.ToArray();

                            // Layout is IV then ciphertext: for "abc", 16 IV bytes plus one
                            // 16-byte padded block give 32 bytes, or 44 Base64 characters.
                            var bufferCopy = new byte[iv.Length + encrypted.Length];

                            System.Buffer.BlockCopy(iv, 0, bufferCopy, 0, iv.Length);

                            System.Buffer.BlockCopy(encrypted, 0, bufferCopy, iv.Length, encrypted.Length);

                            return Convert.ToBase64String(bufferCopy);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        internal string Decrypt(string textEncrypted)
        {
            try
            {
                byte[] fullCipher = Convert.FromBase64String(textEncrypted);

                // 16 matches the AES block and IV size; input under 16 bytes makes the cipher
                // length negative and throws.
                byte[] iv = new byte[16];
                byte[] cipher = new byte[fullCipher.Length - iv.Length];

                System.Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
                System.Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, fullCipher.Length - iv.Length);

                var keyByts = System.Text.Encoding.UTF8.GetBytes(_key);

                using (Aes aesAlg = Aes.Create())
                {
                    using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(keyByts, iv))
                    {
                        string plaintext;

                        using (MemoryStream msDecrypt = new MemoryStream(cipher))
                        {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                            {
                                // Reading drives the actual decryption; a wrong key or damaged
                                // data surfaces here as a CryptographicException.
                                using (StreamReader srDecrypt = new StreamReader(csDecrypt))

                                    plaintext = srDecrypt.ReadToEnd();
                            }
                        }

                        return plaintext;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
