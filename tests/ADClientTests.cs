/*
 * ADClient mode: the token from the machine's domain token and an e-mail found for the logged-on
 * user, from Azure AD's join record or the directory (the slapd stand-in that
 * stubs/Directory/slapd.sh seeds with the logged-on user), and the e-mail cache in the
 * credential store.
 */
using System;
using bralevia.Core;
using Microsoft.Win32;
using Xunit;

namespace bralevia.Tests
{
    /// <summary>
    /// The constructor writes the domain token into the machine policy key and selects ADClient
    /// mode through ServerTest before each test. The tests read the sign-in result through
    /// AuthorizationManager.Get and expect the e-mails the directory is seeded with. Dispose
    /// removes the policy and join keys so that the next test starts without them.
    /// </summary>
    public class ADClientTests : ServerTest
    {
        private const string Policy = @"SOFTWARE\Policies\Quarolio\Quarolio Client AD\ADConfig";
        private const string JoinInfo = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";

        public ADClientTests()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Policy, "DomainAuthToken", "sample-domain-token");
            SetRunMode(RunMode.ADClient);
        }

        public override void Dispose()
        {
            // With false, DeleteSubKeyTree does not throw for an absent key, which is the case for
            // JoinInfo in every test that never writes it.
            Registry.LocalMachine.DeleteSubKeyTree(Policy, false);
            Registry.LocalMachine.DeleteSubKeyTree(JoinInfo, false);
            base.Dispose();
        }

        [Fact]
        public void DomainToken_WithTheDirectorysEmail_GetsAToken()
        {
            Assert.NotNull(AuthorizationManager.Get.AccessToken);
            Assert.Equal("anna@quarolio.example", AuthorizationManager.Get.UserName);
            // The signed-in e-mail is also expected under the "Quarolio AD Client" credential,
            // where it is cached.
            Assert.Equal("anna@quarolio.example", CredentialManager.ReadCredential("Quarolio AD Client").UserName);
        }

        [Fact]
        public void DomainToken_MissingOrWrong_LeavesNoToken()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Policy, "DomainAuthToken", "wrong-token");
            // A token the server rejects and a token value that is absent must both leave
            // AccessToken null.
            Assert.Null(AuthorizationManager.Get.AccessToken);

            using (var key = Registry.LocalMachine.OpenSubKey(Policy, true))
                key.DeleteValue("DomainAuthToken");
            Assert.Null(AuthorizationManager.Get.AccessToken);
        }

        [Fact]
        public void AzureJoinEmail_ComesBeforeTheDirectory()
        {
            // No join record exists at the start, so the e-mail seen after the next write can only
            // come from that record.
            Assert.Null(AzureADUtils.GetAzureLogonEmail());
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + JoinInfo + @"\1A2B3C", "UserEmail", "olaf@quarolio.example");

            Assert.NotNull(AuthorizationManager.Get.AccessToken);
            Assert.Equal("olaf@quarolio.example", AuthorizationManager.Get.UserName);
        }

        [Fact]
        public void OutlookDefaultProfileName_IsTheRegistryEmail()
        {
            Registry.SetValue(Outlook, "OutlookName", "Outlook");
            Registry.SetValue(Outlook, "DefaultProfile", "olaf@quarolio.example");

            Assert.Equal("olaf@quarolio.example", RegistryADUtils.GetUserEmail());
        }

        [Fact]
        public void Directory_GivesMailThenSmtpProxyAddresses()
        {
            // The same address appears twice because FindCurrentUserEmails appends mail and then
            // the smtp proxy addresses without removing duplicates.
            Assert.Equal(new[] { "anna@quarolio.example", "anna@quarolio.example", "a.novak@quarolio.example" },
                ADUtils.FindCurrentUserEmails());
        }
    }
}
