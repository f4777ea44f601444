/*
 * Exposes the library's public entry points, each building a fresh internal worker and passing the
 * call through. Any failure is rethrown as a plain Exception whose message is a fixed prefix plus
 * the original message, so callers cannot catch by the specific exception type.
 */
using System;
using VALRELIN.RMS.Encyptor.Database;

namespace VALRELIN.RMS.Encyptor
{
    public static class EncryptorManager
    {
        /// <summary>
        /// filePath names the file itself, which is overwritten with its encrypted bytes.
        /// </summary>
        public static void EncrypConnetionStringFile(string filePath)
        {
            try
            {
                var dataBaseCryptor = new DatabaseCrypt(filePath);

                dataBaseCryptor.EncryptConnStringFile();

            }
            catch (Exception ex)
            {
                throw new Exception($"Fail on encrypt file :::=>{ex.Message}");
            }
        }

        /// <summary>
        /// filePath is the folder that holds dbConnInfo.tcrpt, not the file path used for
        /// encryption.
        /// </summary>
        public static Database.Model.ConnectionStringModel DecrypConnetionStringFile(string filePath)
        {
            try
            {

                var dataBaseCryptor = new DatabaseCrypt(filePath);

                return dataBaseCryptor.DecryptConnStringFile();
            }
            catch (Exception ex)
            {
                throw new Exception($"Fail on decrypt file :::=>{ex.Message}");
            }

        }

        /// <summary>
        /// One-way: no matching decrypt exists, so a stored value can only be checked by hashing
        /// the candidate again and comparing strings.
        /// </summary>
        public static string EncryptPassword(string password)
        {
            try
            {
                var processCryptor = new Password.PasswordEncrypt(password);

                return processCryptor.Encrypt();


            }
            catch (Exception ex)
            {
                throw new Exception($"Fail on encrypt password: {ex.Message}");
            }
        }

        public static string EncryptText(string text)
        {
            try
            {
                var processCryptor = new Text.TextEncryptor();

                return processCryptor.Encrypt(text);


            }
            catch (Exception ex)
            {
                throw new Exception($"Fail on encrypt text: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts only strings produced by EncryptText with the same key.
        /// </summary>
        public static string DecryptText(string textEcrypted)
        {
            try
            {
                var processCryptor = new Text.TextEncryptor();

                return processCryptor.Decrypt(textEcrypted);
            }
            catch (Exception ex)
            {
                throw new Exception($"Fail on Dencrypt Text: {ex.Message}");
            }
        }

    }
}
