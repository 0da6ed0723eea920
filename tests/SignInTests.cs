/*
 * Sign-in as InviteForm does it (AuthorizationManager.TryRefreshToken with the access code), and
 * the renewal from the stored refresh token that every later start relies on.
 */
using bralevia.Core;
using Xunit;

namespace bralevia.Tests
{
    /// <summary>
    /// The base class gives every test a new server on the sample data and an empty token cache in
    /// User mode, so none of these tests relies on a sign-in made by another.
    /// </summary>
    public class SignInTests : ServerTest
    {
        [Fact]
        public void AccessCode_SignsInAndStoresTheNextRefreshToken()
        {
            // TryRefreshToken returns null when the sign-in succeeds and returns the server's
            // reason as a string when it fails, as the next test asserts.
            Assert.Null(AuthorizationManager.Get.TryRefreshToken("ANNA-ACCESS-CODE"));

            Assert.Equal("anna@quarolio.example", AuthorizationManager.Get.UserName);
            Assert.NotNull(AuthorizationManager.Get.AccessToken);
            Assert.True(AuthorizationManager.Get.HasSavedToken);
            // The stored refresh token differs from the access code, so the code is exchanged for
            // a new token rather than kept.
            Assert.NotEqual("ANNA-ACCESS-CODE", OAuthUtil.LoadRefreshToken());
        }

        [Fact]
        public void WrongOrUsedCode_GivesTheServersReason()
        {
            const string reason = "The access code is unknown or has been used already.";
            Assert.Equal(reason, AuthorizationManager.Get.TryRefreshToken("WRONG-CODE"));

            // An access code works only once: its first use succeeds, and a second use gets the
            // same reason as an unknown code.
            Assert.Null(AuthorizationManager.Get.TryRefreshToken("OLAF-ACCESS-CODE"));
            Assert.Equal(reason, AuthorizationManager.Get.TryRefreshToken("OLAF-ACCESS-CODE"));
        }

        [Fact]
        public void ExpiredCache_IsRenewedFromTheStoredRefreshToken()
        {
            AuthorizationManager.Get.TryRefreshToken("ANNA-ACCESS-CODE");
            var stored = OAuthUtil.LoadRefreshToken();
            // SetRunMode empties the token cache, so reading AccessToken next must renew from the
            // stored refresh token, and that renewal replaces the stored token with a new one.
            SetRunMode(RunMode.User);

            Assert.NotNull(AuthorizationManager.Get.AccessToken);
            Assert.Equal("anna@quarolio.example", AuthorizationManager.Get.UserName);
            Assert.NotEqual(stored, OAuthUtil.LoadRefreshToken());
        }
    }
}
