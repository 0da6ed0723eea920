/*
 * Sources of the logged-on user's e-mail for ADClient mode: the Outlook default profile's name,
 * the Azure AD join Windows records in the registry, and the user's entry in the directory whose
 * LDAP path is the DirectoryPath setting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using bralevia.Utils;
using Microsoft.Win32;

namespace bralevia.Core
{
    public static class RegistryADUtils
    {
        /// <summary>
        /// The name of the Outlook default profile, which is taken to be the user's e-mail; null
        /// when there is none.
        /// </summary>
        public static string GetUserEmail()
        {
            string profile;
            return LegacyHelpers.TryGetDefaultProfile(LegacyHelpers.FindOfficeVersion(), out profile) ? profile : null;
        }
    }

    public static class AzureADUtils
    {
        private const string JoinInfoSubkey = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";

        /// <summary>
        /// The UserEmail of the first Azure AD join recorded on this machine, or null.
        /// </summary>
        public static string GetAzureLogonEmail()
        {
            using (var joinInfo = Registry.LocalMachine.OpenSubKey(JoinInfoSubkey))
            {
                if (joinInfo == null)
                    return null;
                return joinInfo.GetSubKeyNames()
                    .Select(name => RegUtils.GetRegValue<string>(joinInfo, name, "UserEmail"))
                    .FirstOrDefault(email => !string.IsNullOrWhiteSpace(email));
            }
        }
    }

    public static class ADUtils
    {
        /// <summary>
        /// The addresses of the directory entry whose account name is the Windows user name: mail
        /// first, then the SMTP entries of proxyAddresses. Empty when no directory answers.
        /// </summary>
        public static List<string> FindCurrentUserEmails()
        {
            var emails = new List<string>();
            try
            {
                using (var root = new DirectoryEntry(ConfigurationManager.AppSettings["DirectoryPath"]))
                using (var searcher = new DirectorySearcher(root, string.Format("(|(sAMAccountName={0})(uid={0}))", Environment.UserName), new[] { "mail", "proxyAddresses" }))
                {
                    var user = searcher.FindOne();
                    if (user == null)
                        return emails;
                    emails.AddRange(user.Properties["mail"].Cast<object>().Select(m => m.ToString()));
                    emails.AddRange(user.Properties["proxyAddresses"].Cast<object>().Select(a => a.ToString())
                        .Where(a => a.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(5)));
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Directory lookup failed: {0}", ex.Message);
            }
            return emails;
        }
    }
}
