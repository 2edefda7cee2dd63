/*
 * Checks that StringCipher output differs from the plaintext, decrypts with the same passphrase,
 * and fails with another; the assembly attribute runs all test classes one at a time.
 */
using System.Security.Cryptography;
using ObdeLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class StringCipherTests
    {
        [Fact]
        public void RoundTripsAndRefusesAnotherPassphrase()
        {
            string cipher = StringCipher.Encrypt("50 licences", "key-1");
            Assert.NotEqual("50 licences", cipher);
            Assert.Equal("50 licences", StringCipher.Decrypt(cipher, "key-1"));
            // A wrong passphrase must raise a CryptographicException, not return garbled text.
            Assert.ThrowsAny<CryptographicException>(() => StringCipher.Decrypt(cipher, "key-2"));
        }
    }
}
