using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void RoundTripAndReplaceOrderWithASmallTable()
        {
            // A table made for the test: 'a' has two cipher forms, both deciphered back to 'a'.
            var cipher = new Dictionary<char, string[]> { ['a'] = new[] { "x", "y" }, ['b'] = new[] { "z" } };
            var decipher = new Dictionary<char, char> { ['x'] = 'a', ['y'] = 'a', ['z'] = 'b' };
            var pairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ab", "c"),
                new KeyValuePair<string, string>("c", "d"),
            };
            try
            {
                Encryption.Init(cipher, decipher, pairs);
                string text = "abba-q";
                string secret = Encryption.EncrypConfig(text);
                Assert.DoesNotContain("a", secret.Replace("-q", ""));
                Assert.Equal(text, Encryption.DeEncrypConfig(secret));
                // Pairs apply in insertion order: "ab" -> "c", then that "c" -> "d".
                Assert.Equal("dba", Encryption.ReplaceValue("abba"));
            }
            finally
            {
                Encryption.Init(new Dictionary<char, string[]>(), new Dictionary<char, char>(), new List<KeyValuePair<string, string>>());
            }
        }
    }
}
