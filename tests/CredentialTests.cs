/*
 * The credential store as AuthorizationManager uses it: the ADClient e-mail cache and the lookup
 * of legacy credentials.
 */
using Xunit;

namespace bralevia.Tests
{
    public class CredentialTests
    {
        [Fact]
        public void WrittenCredential_IsReadBack_AndAMissingOneIsNull()
        {
            CredentialManager.WriteCredential("https://app.quarolio.example/tester", "tester@quarolio.example", "secret");

            Assert.Equal("tester@quarolio.example", CredentialManager.ReadCredential("https://app.quarolio.example/tester").UserName);
            Assert.Null(CredentialManager.ReadCredential("https://app.quarolio.example/nobody"));
        }
    }
}
