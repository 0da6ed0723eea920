/*
 * Sync as the tray program runs it: SyncEngine.Run with the signed-in user's access token against
 * the stand-in server, then the settings fetch, and the results the errors map to.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using bralevia.Core;
using Microsoft.Win32;
using Xunit;

namespace bralevia.Tests
{
    public class SyncTests : ServerTest
    {
        /// <summary>
        /// The registry key of one account under the default profile that SignatureFolder names;
        /// its "New Signature" and "Reply-Forward Signature" values are where a sync records the
        /// default signatures.
        /// </summary>
        private const string Account = Outlook + @"\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000001";

        /// <summary>
        /// Each call builds a fresh engine with a progress callback that does nothing; syncAddress
        /// stays null except where a test needs an unknown path, and then it replaces the
        /// configured sync address.
        /// </summary>
        private static SyncEngine.SyncStatus Run(string accessToken, string syncAddress = null)
        {
            return new SyncEngine(progress => { }).Run(new SyncEngine.Params
            {
                ServiceBaseURL = ConfigurationManager.AppSettings["ServiceBaseURL"],
                SyncAddress = syncAddress ?? ConfigurationManager.AppSettings["SyncAddress"],
                AccessToken = accessToken
            });
        }

        /// <summary>
        /// The reason string that TryRefreshToken returns is dropped, so a refused code shows only
        /// through whatever AccessToken gives afterwards.
        /// </summary>
        private static string SignIn(string code)
        {
            AuthorizationManager.Get.TryRefreshToken(code);
            return AuthorizationManager.Get.AccessToken;
        }

        /// <summary>
        /// Sets up the Outlook profile with one account and returns the signature folder.
        /// </summary>
        private static string SignatureFolder()
        {
            // The profile name and the default profile are both set to "Outlook" to match the
            // profile segment of Account, and the clsid gets a fresh GUID in braces; these values
            // must be written before FindSignaturePath reads the registry.
            Registry.SetValue(Outlook, "OutlookName", "Outlook");
            Registry.SetValue(Outlook, "DefaultProfile", "Outlook");
            Registry.SetValue(Account, "clsid", Guid.NewGuid().ToString("B"));
            return LegacyHelpers.FindSignaturePath();
        }

        [Fact]
        public void Sync_WritesSignaturesImagesAndDefaults_AndASecondSyncGets304()
        {
            var folder = SignatureFolder();
            // A stray file is put in the folder so the test can check that a sync deletes files
            // the server does not serve.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "old.htm"), "gone after a clean sync");
            var token = SignIn("ANNA-ACCESS-CODE");

            Assert.Equal(SyncEngine.SyncResult.OK, Run(token).Result);

            // Signatures are read back as UTF-16, which is the encoding the sync writes them in.
            var html = File.ReadAllText(Path.Combine(folder, "Standard.htm"), Encoding.Unicode);
            Assert.Contains("Kind regards,<br>anna@quarolio.example", html);
            Assert.Contains("src=\"Standard_files/logo.png\" style=\"height: 60px; width: 120px;\"", html);
            Assert.Contains("style=\"height: 60px; width: 300px;\"", html);
            Assert.Equal("anna@quarolio.example\n", File.ReadAllText(Path.Combine(folder, "Reply.txt"), Encoding.Unicode));
            Assert.True(File.Exists(Path.Combine(folder, "Standard_files", "logo.png")));
            Assert.True(File.Exists(Path.Combine(folder, "Reply_files", "FileList.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "old.htm")));
            // Each default is stored as binary: the UTF-16 bytes of the signature name followed by
            // a NUL character.
            Assert.Equal(Encoding.Unicode.GetBytes("Standard\0"), Registry.GetValue(Account, "New Signature", null));
            Assert.Equal(Encoding.Unicode.GetBytes("Reply\0"), Registry.GetValue(Account, "Reply-Forward Signature", null));

            // A second run with the same token has the server answer 304 for both images, because
            // the client asks for them conditionally.
            Assert.Equal(SyncEngine.SyncResult.OK, Run(token).Result);
            Assert.Contains("GET /images/logo.png -> 304", ServerOutput.ToString());
            Assert.Contains("GET /images/banner.png -> 304", ServerOutput.ToString());
            Assert.True(File.Exists(Path.Combine(folder, "logo.png")));
        }

        [Fact]
        public void Sync_OfVmlSignaturesWithoutAnImageList_SavesThemAndTheDefaults()
        {
            // The server is restarted on a temporary copy of the sample data in which the "Images"
            // key of server.json is renamed. The server then offers no image list, while the
            // signature files are copied unchanged.
            StopServer();
            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var signatures = Directory.CreateDirectory(Path.Combine(data, "signatures")).FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(Sample, "signatures")))
                File.Copy(file, Path.Combine(signatures, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(data, "server.json"),
                File.ReadAllText(Path.Combine(Sample, "server.json")).Replace("\"Images\"", "\"NoImages\""));
            StartServer(data);
            var folder = SignatureFolder();

            // Without an image list the sync still reports OK and still sets the reply default.
            Assert.Equal(SyncEngine.SyncResult.OK, Run(SignIn("ANNA-ACCESS-CODE")).Result);
            Assert.Contains("anna@quarolio.example", File.ReadAllText(Path.Combine(folder, "Reply.htm"), Encoding.Unicode));
            Assert.Equal(Encoding.Unicode.GetBytes("Reply\0"), Registry.GetValue(Account, "Reply-Forward Signature", null));
        }

        [Fact]
        public void Refusals_MapToTheirResults()
        {
            // An invalid token maps to AuthFail, and a user the server signs in but refuses maps
            // to AuthForbidden. An unknown sync path maps to ServerFail with the message "ERROR
            // <status>: <reason>", and a stopped server maps to ConnectionFail whatever token is
            // sent.
            Assert.Equal(SyncEngine.SyncResult.AuthFail, Run("not-a-token").Result);
            Assert.Equal(SyncEngine.SyncResult.AuthForbidden, Run(SignIn("OLAF-ACCESS-CODE")).Result);

            var notFound = Run(SignIn("ANNA-ACCESS-CODE"), "api/client/unknown");
            Assert.Equal(SyncEngine.SyncResult.ServerFail, notFound.Result);
            Assert.Equal("ERROR NotFound: Not Found", notFound.Message);

            StopServer();
            Assert.Equal(SyncEngine.SyncResult.ConnectionFail, Run("any").Result);
        }

        [Fact]
        public void Settings_GiveTheSyncPeriod_OrNullWhenRefused()
        {
            var settings = new RunningSettings.Params
            {
                ServiceBaseURL = ConfigurationManager.AppSettings["ServiceBaseURL"],
                SettingsAddress = ConfigurationManager.AppSettings["SettingsAddress"],
                AccessToken = SignIn("ANNA-ACCESS-CODE")
            };
            // The sample settings give a sync period of 30; a refused token makes Fetch return
            // null instead of settings.
            Assert.Equal(30, RunningSettings.Fetch(settings).SyncPeriod);

            settings.AccessToken = "not-a-token";
            Assert.Null(RunningSettings.Fetch(settings));
        }
    }
}
