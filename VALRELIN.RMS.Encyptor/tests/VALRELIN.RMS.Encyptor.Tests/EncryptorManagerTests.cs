/*
 * xUnit tests that pin EncryptorManager's observable behaviour. They cover a text round trip
 * through EncryptText and DecryptText, the exception DecryptText throws on input that is not
 * cipher text, a connection file encrypted in place and read back through its folder, and a fixed
 * hash from EncryptPassword.
 */
using System;
using System.IO;
using Xunit;

namespace VALRELIN.RMS.Encyptor.Tests
{
    public class EncryptorManagerTests
    {
        [Fact]
        public void TextEncryptedThenDecryptedIsTheSameText()
        {
            var cipher = EncryptorManager.EncryptText("Olá, mundo");

            Assert.NotEqual("Olá, mundo", cipher);
            Assert.Equal("Olá, mundo", EncryptorManager.DecryptText(cipher));
        }

        [Fact]
        public void TextThatIsNotCipherTextFailsToDecrypt()
        {
            // Assert.Throws matches the exact type Exception and not a subclass, so throwing a
            // more specific exception type here would fail the test.
            var ex = Assert.Throws<Exception>(() => EncryptorManager.DecryptText("Host=127.0.0.1;Database=wrms"));

            Assert.StartsWith("Fail on Dencrypt Text", ex.Message);
        }

        [Fact]
        public void ConnectionFileEncryptedInPlaceIsReadBackFromItsFolder()
        {
            // A GUID-named temp folder keeps concurrent runs apart, and the finally block removes
            // it even when an assertion fails.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "dbConnInfo.tcrpt");
            var json = "{\"InfoConnOracle\":\"Data Source=db;User Id=rms;Password=p\"}";
            File.WriteAllText(file, json);
            try
            {
                EncryptorManager.EncrypConnetionStringFile(file);

                // The file must be rewritten so that the JSON key no longer appears in plain text.
                Assert.DoesNotContain("InfoConnOracle", File.ReadAllText(file));
                // Only the folder is passed in, so the call has to find the dbConnInfo.tcrpt
                // written above inside it.
                Assert.Equal("Data Source=db;User Id=rms;Password=p", EncryptorManager.DecrypConnetionStringFile(folder).InfoConnOracle);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The expected value is a fixed constant, so any change to the hashing parameters or the
        /// output encoding changes every stored hash and fails this test.
        /// </summary>
        [Fact]
        public void PasswordHashIsPbkdf2WithHmacSha1()
        {
            // Python: base64(hashlib.pbkdf2_hmac('sha1', b'secret', bytes(16), 10000, 32))
            Assert.Equal("LaA431z2jcQT6IPIFznG0u6NEKR39DRMKHH40KixdSS=", EncryptorManager.EncryptPassword("secret"));
        }
    }
}
