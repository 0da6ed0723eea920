/*
 * Caches an access token, its UTC expiry, the user name and a sync root in one lazily created
 * instance, and renews them on demand. Reading AccessToken or SyncRoot under the instance lock
 * checks the expiry and, when it is stale, clears the cache and reauthorizes.
 * Program.CurrentRunMode picks the path: either a domain auth token from the machine policy key
 * plus an email found for the logged-on user, or the refresh token in storage. TryRefreshToken
 * instead authorizes with a supplied refresh token and persists the one the server returns.
 * Failures during renewal are only logged and leave the token null, so callers must handle a null
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace bralevia.Core
{
    public class AuthorizationManager
    {
        #region Public members

        // An enter point to the singleton object
        public static AuthorizationManager Get
        {
            // The instance is created on first read and every later read returns it, so all
            // callers share one token cache; the lock keeps two first reads from creating two.
            get
            {
                lock (_instanceLock)
                    if (_instance == null)
                        _instance = new AuthorizationManager();

                return _instance;
            }
        }

        public string AccessToken
        {
            get
            {
                // Holding the lock across the expiry check and the network renewal means two
                // readers cannot both see an expired token and renew it twice.
                lock (this)
                {
                    AccessDataCheckAndValidate();
                    // This can be null when renewal failed or found no email or refresh token, and
                    // the next read tries again because the expiry stays null.
                    return _accessToken;
                }
            }
        }

        public string SyncRoot
        {
            get
            {
                lock (this)
                {
                    AccessDataCheckAndValidate();
                    return _syncRoot;
                }
            }
        }

        public string UserName { get; private set; }

        public bool HasSavedToken
        {
            get
            {
                // The stored refresh token is read on every call without taking the lock, and a
                // blank value counts as no token.
                return !string.IsNullOrWhiteSpace(OAuthUtil.LoadRefreshToken());
            }
        }

        /// <summary>
        /// Refresh a token explicitly, discarding the old value.
        /// </summary>
        public string TryRefreshToken(string refreshToken)
        {
            // The method returns null on success and the exception message on any failure.
            string err = null;
            try
            {
                lock (this)
                {
                    var authInfo = OAuthUtil.AuthorizeEmployee(refreshToken);
                    // Both tokens are checked before any field is touched, so a reply that lacks
                    // either one leaves the previous cache intact.
                    if (String.IsNullOrWhiteSpace(authInfo.AccessToken))
                        throw new QuarolioAuthFailedException("invalid server ticket: access token is missing");

                    if (String.IsNullOrWhiteSpace(authInfo.RefreshToken))
                        throw new QuarolioAuthFailedException("invalid server ticket: refresh token is missing");

                    _accessToken = authInfo.AccessToken;
                    _accessTokenValidTillUtc = authInfo.ValidTill;
                    UserName = authInfo.UserName;
                    _syncRoot = authInfo.SyncRoot;

                    // The token is saved after the in-memory fields are set, so if saving throws,
                    // the new access token is already in use even though the caller receives an
                    // error message.
                    OAuthUtil.SaveRefreshToken(authInfo.RefreshToken);

                    err = null;
                }
            }
            catch(Exception e)
            {
                err = e.Message;            
            }

            return err;
        }

        /// <summary>
        /// Looks up credentials saved by a user in Windows Credentials Manager under the legacy service addresses.
        /// </summary>
        public void TryMigrateOldCredentials()
        {
            var userName = Environment.UserName;

            var domainToNewNameMapping = new Dictionary<string, string>() {
                { "https://cloud.pelreren.example/", "https://app.quarolio.example/" },
                { "https://app.quarolio.example/", "https://app.quarolio.example/" },
                { "https://app-eu.quarolio.example/", "https://app-eu.quarolio.example/" },
                { "https://s.quarolio.example/", "https://app.quarolio.example/" },
                { "https://s-eu.quarolio.example/", "https://app-eu.quarolio.example/" }
            };

            // Any exception from the credential store is swallowed, so this method never fails its
            // caller.
            try
            {
                foreach (var apiUrl in domainToNewNameMapping.Keys)
                {
                    // Each key of the mapping is used as a credential target with the Windows user
                    // name appended, for example the key followed by user1. An entry passes only
                    // when its stored user name is non-blank and contains '@'.
                    var credentials = CredentialManager.ReadCredential($"{apiUrl}{userName}");
                    if (!string.IsNullOrWhiteSpace(credentials?.UserName)
                        && credentials.UserName.Contains('@'))
                    {
                        var newApiUrl = domainToNewNameMapping[apiUrl];
                    }
                }
            }
            catch { }
        }

        #endregion Public members

        private AuthorizationManager()
        {
        }

        void AccessDataCheckAndValidate()
        {
            // A missing expiry counts as expired, which forces renewal on first use and again
            // after a failed renewal. With ValidTill at 10:00 UTC, a read at 10:01 UTC renews and
            // a read at 09:59 UTC uses the cache.
            if (!_accessTokenValidTillUtc.HasValue || _accessTokenValidTillUtc < DateTime.UtcNow)
            {
                // Clearing first means a failed renewal leaves the token, expiry and sync root
                // null rather than stale.
                ResetAuthCache();
                RefreshAuthorizationInfo();
            }
        }

        private void ResetAuthCache()
        {
            _accessToken = null;
            _accessTokenValidTillUtc = null;
            _syncRoot = null;
            UserName = null;
        }

        void RefreshAuthorizationInfo()
        {
            try
            {
                EmployeeAuthorizationInfo authInfo;

                // In ADClient mode the email is resolved on this machine and sent with the
                // machine-wide domain token; otherwise the stored refresh token is exchanged and
                // the server supplies the user name.
                if (Program.CurrentRunMode == RunMode.ADClient)
                {
                    Log.Info("RefreshAuthorizationInfo: Running in ADClient mode");

                    string email = null;

                    // Email sources are tried in order, each only while the result is still blank:
                    // the registry when Program.UseOutlookProfileNameAsEmail is set, then the
                    // Azure AD logon, then the directory, then the credential store cache.
                    if (Program.UseOutlookProfileNameAsEmail)
                    {
                        Log.Info("Checking registry keys.");
                        email = RegistryADUtils.GetUserEmail();
                    }
                    
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        Log.Info("Checking for Azure AD logon");
                        email = AzureADUtils.GetAzureLogonEmail();
                    }

                    if (string.IsNullOrWhiteSpace(email))
                    {
                        var emails = ADUtils.FindCurrentUserEmails();
                        if (emails != null && emails.Count > 0)
                        {
                            // When the directory returns several addresses, only the first is
                            // used. It is stored with an empty secret so that the branch below can
                            // still find it when a later directory lookup returns nothing.
                            email = emails[0];
                            
                            CredentialManager.WriteCredential(_sADCredAppName, email, "");
                            Log.Info("Email {0} cached for possible offline use", email);
                        }
                        else
                        {
                            var cachedCredential = CredentialManager.ReadCredential(_sADCredAppName);
                            if (cachedCredential?.UserName != null)
                            {
                                email = cachedCredential.UserName;
                                Log.Info("RefreshAuthorizationInfo: Fetched cached email: {0}", email);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(email))
                    {
                        // UserName is set before the token request, so it keeps this email even if
                        // that request fails.
                        UserName = email;
                        Log.Info("RefreshAuthorizationInfo: Using email {0} to identify the user", email);
                    }
                    else
                    {
                        Log.Err("RefreshAuthorizationInfo FAILED: no email addresses found for current logged on user.");
                        return;
                    }

                    // The key is opened read-only with query rights. A missing key, a missing
                    // value or a blank value each raise QuarolioAuthFailedException, which the
                    // catch below logs while the cache stays empty.
                    using (RegistryKey adConfigKey = Registry.LocalMachine.OpenSubKey(_sADConfigSubkey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues))
                    {
                        if (adConfigKey != null)
                        {
                            object data = adConfigKey.GetValue("DomainAuthToken");
                            if (data != null)
                            {
                                if (!String.IsNullOrWhiteSpace(data.ToString()))
                                {
                                    authInfo = OAuthUtil.AuthorizeEmployee(data.ToString(), UserName);
                                }
                                else
                                    throw new QuarolioAuthFailedException("Domain auth token is empty.");
                            }
                            else
                            {
                                string[] names = adConfigKey.GetValueNames();
                                throw new QuarolioAuthFailedException("Registry value 'DomainAuthToken' of key '" + _sADConfigSubkey + "' is missing or not accessible. Existing values: '" + String.Join(":", names) + "'.");
                            }
                        }
                        else
                            throw new QuarolioAuthFailedException($"HKLM configuration '{_sADConfigSubkey}' is missing or not accessible.");
                    }
                }
                else
                {
                    Log.Info("RefreshAuthorizationInfo: Running in regular user mode");

                    string storedRefreshToken = OAuthUtil.LoadRefreshToken();
                    if (String.IsNullOrEmpty(storedRefreshToken))
                    {
                        Log.Err("RefreshAuthorizationInfo: No refresh token found, can't proceed");
                        return;
                    }

                    Log.Info("RefreshToken found.");

                    authInfo = OAuthUtil.AuthorizeEmployee(storedRefreshToken);

                    OAuthUtil.SaveRefreshToken(authInfo.RefreshToken);

                    UserName = authInfo.UserName;
                    Log.Info("RefreshAuthorizationInfo: Authorized employee email: {0}", UserName);
                }
                
                // This point is reached only after one of the two paths produced authInfo, because
                // both early returns skip it.
                _accessToken = authInfo.AccessToken;
                _accessTokenValidTillUtc = authInfo.ValidTill;
                _syncRoot = authInfo.SyncRoot;
                Log.Info("RefreshAuthorizationInfo: SUCCESS, tokens updated. Sync root is \"{0}\", ValidTill is {1}", _syncRoot, _accessTokenValidTillUtc.ToString());
            }
            catch (Exception ex)
            {
                // Every failure ends here and is only logged, so callers see it only as a null
                // AccessToken or SyncRoot.
                Log.Err("Authorization Manager, RefreshAuthorizationInfo ERROR: {0}", ex.Message);
            }
        }

        private static AuthorizationManager _instance;
        private static readonly object _instanceLock = new object();
        private string   _accessToken;

        private DateTime? _accessTokenValidTillUtc;

        private string _syncRoot;

        private static readonly string _sADCredAppName = "Quarolio AD Client";

        private const string _sADConfigSubkey = "SOFTWARE\\Policies\\Quarolio\\Quarolio Client AD\\ADConfig";
    }

}
