/*
 * Derives a Base64 string from a password with PBKDF2 using HMAC-SHA1, 10000 iterations and a
 * 32-byte output, which always encodes to 44 characters.
 */
using System;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;


namespace VALRELIN.RMS.Encyptor.Password
{
    internal class PasswordEncrypt
    {
        string _password;
        public PasswordEncrypt(string password)
        {
            this._password = password;
        }
        internal string Encrypt()
        {
            try
            {
                // The 16-byte salt is never filled, so equal passwords give equal output; changing
                // the salt or any parameter makes earlier results unmatchable.
                byte[] salt = new byte[128 / 8];
                return Convert.ToBase64String(KeyDerivation.Pbkdf2(
                    password: _password,
                    salt: salt,
                    prf: KeyDerivationPrf.HMACSHA1,
                    iterationCount: 10000,
                    numBytesRequested: 256 / 8));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
