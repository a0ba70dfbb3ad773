using System.Security.Cryptography;
using SyviTix.Core.Licensing;

namespace SyviTix.Core.Tests;

public class LicenseTests
{
    private static readonly ECDsa Vendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string VendorPublic = Convert.ToBase64String(Vendor.ExportSubjectPublicKeyInfo());

    private static string Key(DateOnly? expires, ECDsa? signer = null) => LicenseKey.Issue(
        new LicensePayload("1", "Ada", "ada@example.test", "Pro", new DateOnly(2026, 1, 1), expires), signer ?? Vendor);

    [Fact]
    public void Keys_are_checked_against_the_public_key()
    {
        var future = DateOnly.FromDateTime(DateTime.Today.AddDays(30));
        var valid = Key(future);

        Assert.Equal(LicenseState.None, LicenseKey.Check("  ").State);
        Assert.Equal(LicenseState.Invalid, LicenseKey.Check("SYNW2" + valid[5..], VendorPublic).State);
        Assert.Contains("damaged", LicenseKey.Check(valid[..^3] + "!!!", VendorPublic).Message);
        Assert.Equal(LicenseState.Invalid, LicenseKey.Check(Key(future, ECDsa.Create(ECCurve.NamedCurves.nistP256)), VendorPublic).State);
        Assert.Equal(LicenseState.Expired, LicenseKey.Check(Key(DateOnly.FromDateTime(DateTime.Today.AddDays(-1))), VendorPublic).State);

        var ok = LicenseKey.Check(valid[..20] + "\n " + valid[20..], VendorPublic);
        Assert.Equal(LicenseState.Valid, ok.State);
        Assert.True(ok.IsPremium);
        Assert.Equal("Ada", ok.License!.Name);

        // The embedded vendor key refuses a key this test signed.
        Assert.Equal(LicenseState.Invalid, LicenseKey.Check(valid).State);
    }
}
