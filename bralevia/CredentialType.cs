/*
 * Numeric credential type codes matching the Windows Credential Manager CRED_TYPE values: Generic
 * (1) through DomainExtended (6), plus Maximum (7) and MaximumEx (1007).
 */
using System.Security.Principal;
using log4net;


namespace bralevia
{
    //
    // Credential Manager implementation
    //

    // Credential Types for enumeration filter
    public enum CredentialType
    {
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
        GenericCertificate = 5,
        DomainExtended = 6,
        Maximum = 7,      // Maximum supported cred type is now 7
        MaximumEx = Maximum + 1000,  // Allow new applications to work with down-level client OS (Vista & XP), min value is CRED_TYPE_MAXIMUM
    }
}
