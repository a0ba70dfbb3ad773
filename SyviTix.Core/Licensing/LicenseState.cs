namespace SyviTix.Core.Licensing;

/// <summary>Result of checking the stored license key (signature + expiry date).</summary>
public enum LicenseState
{
    /// <summary>
    /// None is the default value of the enum, so an unset state means no key.
    /// </summary>
    None,     // no key entered (demo mode)
    Valid,    // signed and not yet expired
    Expired,  // signed but past its expiry date
    Invalid,  // signature does not match
}
