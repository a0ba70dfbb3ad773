namespace SyviTix.Core.Licensing;

/// <summary>The outcome of checking a license.</summary>
public sealed record LicenseStatus(LicenseState State, LicensePayload? License, string Message)
{
    /// <summary>True when premium features unlock. Only a valid, in-date license qualifies.</summary>
    public bool IsPremium => State == LicenseState.Valid;
}
