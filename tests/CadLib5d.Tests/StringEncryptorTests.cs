/*
 * Checks the cipher the settings keep the password in. It decrypts only with its own key and gives
 * an empty string for any other. It contains no '=', so it fits a connection-string value, and two
 * encryptions of the same text differ.
 */
using Valbevel.Common5d.Infrastructure.Utils;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>The database password as the settings keep it (004 StringEncryptor).</summary>
    public class StringEncryptorTests
    {
        [Fact]
        public void DecryptsWithItsKeyOnly_AndTheTextFitsAConnectionString()
        {
            var cipher = StringEncryptor.Encrypt("пароль;1=2", "PC # user");

            Assert.Equal("пароль;1=2", StringEncryptor.Decrypt(cipher, "PC # user"));
            Assert.Equal(string.Empty, StringEncryptor.Decrypt(cipher, "PC # other"));
            Assert.DoesNotContain("=", cipher);
            Assert.NotEqual(cipher, StringEncryptor.Encrypt("пароль;1=2", "PC # user"));
        }
    }
}
