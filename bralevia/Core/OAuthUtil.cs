/*
 * Signs the employee in at the signature server and keeps the refresh token for the next start.
 * The refresh token lives under the user's own registry key. AuthorizeEmployee posts a form to the
 * server's authorize address and decodes the EmployeeAuthorizationInfo it answers; a refusal
 * becomes a QuarolioAuthFailedException carrying the server's reason.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using bralevia.Utils;
using Microsoft.Win32;

namespace bralevia.Core
{
    public static class OAuthUtil
    {
        private const string _sClientSubkey = @"Software\Quarolio\Quarolio Client";

        public static string LoadRefreshToken()
        {
            return RegUtils.GetRegValue<string>(Registry.CurrentUser, _sClientSubkey, "RefreshToken");
        }

        public static void SaveRefreshToken(string refreshToken)
        {
            RegUtils.SetCreateRegValue(Registry.CurrentUser, _sClientSubkey, "RefreshToken", refreshToken);
        }

        public static EmployeeAuthorizationInfo AuthorizeEmployee(string refreshToken)
        {
            return Authorize(new NameValueCollection { { "grant_type", "refresh_token" }, { "refresh_token", refreshToken } });
        }

        public static EmployeeAuthorizationInfo AuthorizeEmployee(string domainToken, string email)
        {
            return Authorize(new NameValueCollection { { "grant_type", "domain_token" }, { "domain_token", domainToken }, { "email", email } });
        }

        private static EmployeeAuthorizationInfo Authorize(NameValueCollection form)
        {
            using (WebClient wc = new WebClientFactory().Create(ConfigurationManager.AppSettings["ServiceBaseURL"], null))
            {
                try
                {
                    return wc.UploadValues(ConfigurationManager.AppSettings["AuthorizeAddress"], form).DeserializeResponse<EmployeeAuthorizationInfo>();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        throw new QuarolioAuthFailedException(reader.ReadToEnd());
                }
            }
        }
    }
}
