/*
 * Encrypts a file in place with DES, and decrypts a connection file back into a
 * ConnectionStringModel by parsing its plaintext as JSON. Both directions set up DES the same way:
 * the UTF-8 bytes of the one key string serve as both key and IV, in CBC mode with PKCS7 padding.
 * The two methods read different paths from the same constructor value: encryption treats it as
 * the file itself, while decryption treats it as a folder holding dbConnInfo.tcrpt.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VALRELIN.RMS.Encyptor.Database
{

    internal class DatabaseCrypt
    {
        string _pathFile;
        /// <summary>
        /// Its UTF-8 form must be exactly 8 bytes, the DES key and block size, or setting Key or IV
        /// throws.
        /// </summary>
        string key = "CHANGEME";

        public DatabaseCrypt(string path)
        {
            _pathFile = path;
        }
        internal void EncryptConnStringFile()
        {
            try
            {

                byte[] inputByteArray = File.ReadAllBytes(_pathFile);

                using (DESCryptoServiceProvider desCrypto = new DESCryptoServiceProvider())
                {
                    desCrypto.IV = Encoding.UTF8.GetBytes(key);
                    desCrypto.Key = Encoding.UTF8.GetBytes(key);
                    desCrypto.Mode = CipherMode.CBC;
                    desCrypto.Padding = PaddingMode.PKCS7;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        CryptoStream cs = new CryptoStream(ms, desCrypto.CreateEncryptor(), CryptoStreamMode.Write);

                        cs.Write(inputByteArray, 0, inputByteArray.Length);
                        // Writes the PKCS7-padded last block into ms; without it ToArray would
                        // miss the final block.
                        cs.FlushFinalBlock();

                        // Replaces the input with ciphertext padded up to the next multiple of 8
                        // bytes, so a 20-byte file becomes 24 bytes and a 16-byte file becomes 24.
                        File.WriteAllBytes(_pathFile, ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        internal Model.ConnectionStringModel DecryptConnStringFile()
        {
            try
            {
                var fileName = @"\dbConnInfo.tcrpt";
                byte[] inputByteArray = File.ReadAllBytes(_pathFile + fileName);
                

                using (DESCryptoServiceProvider desCrypto = new DESCryptoServiceProvider())
                {
                    desCrypto.IV = Encoding.UTF8.GetBytes(key);
                    desCrypto.Key = Encoding.UTF8.GetBytes(key);
                    desCrypto.Mode = CipherMode.CBC;
                    desCrypto.Padding = PaddingMode.PKCS7;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        CryptoStream cs = new CryptoStream(ms, desCrypto.CreateDecryptor(), CryptoStreamMode.Write);

                        cs.Write(inputByteArray, 0, inputByteArray.Length);
                        // Checks and strips the padding; a different key or an altered file throws
                        // CryptographicException here.
                        cs.FlushFinalBlock();
                        var jsonStringDecripted = Encoding.UTF8.GetString(ms.ToArray());

                        return JsonConvert.DeserializeObject<Model.ConnectionStringModel>(jsonStringDecripted);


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
