/*
 * What the signature server grants on sign-in: the access token with its UTC expiry, the refresh
 * token to keep for the next sign-in, the user's e-mail and the sync root.
 */
using System;

namespace bralevia.Core
{
    public class EmployeeAuthorizationInfo
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? ValidTill { get; set; }
        public string UserName { get; set; }
        public string SyncRoot { get; set; }
    }

    public class QuarolioAuthFailedException : Exception
    {
        public QuarolioAuthFailedException(string message) : base(message)
        {
        }
    }
}
