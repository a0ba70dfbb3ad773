using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyviTix.Core.Licensing;

/// <summary>
/// SyviTix paid licensing, fully offline.
///
/// A key is signed with the vendor's private key and checked
/// here with the embedded public key. No server, no phone-home, no account. Signatures are
/// P-256 ECDSA with SHA-256 in the fixed (64 byte) r||s form.
///
/// The embedded public key is the only thing the binary can verify against. The matching
/// private key never ships.
/// </summary>
public static class LicenseKey
{
    /// <summary>The key prefix and version. A new signature scheme means bumping this.</summary>
    public const string Prefix = "SYNW1";

    /// <summary>
    /// The vendor public key, base64 encoded DER (SubjectPublicKeyInfo).
    /// The embedded default used by a normal build.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcjzyizo+T3E++GTDI4fEk7P3ePXEtUVmuMYQ0x8Tv9Z0IBvnICid2JfGXMqDy5mA44acadKwzHl0bD7QIxkPbQ==";

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Checks a key against the embedded public key. Missing or malformed keys aren't
    /// exceptions here, they're the <see cref="LicenseState.None"/> and
    /// <see cref="LicenseState.Invalid"/> states, because "bad key" is a normal user outcome.
    /// Use <paramref name="publicKey"/> to override the embedded key.
    /// </summary>
    public static LicenseStatus Check(string? key, string? publicKey = null)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return new LicenseStatus(LicenseState.None, null, "No license key. SyviTix's free features keep working without one.");
        }

        if (!TryVerify(key, publicKey ?? PublicKey, out var payload, out var error))
        {
            return new LicenseStatus(LicenseState.Invalid, null, error);
        }

        // Expiry is checked only after verification, so an expired key still returns its payload
        // for the message.
        if (payload!.IsExpired)
        {
            return new LicenseStatus(LicenseState.Expired, payload,
                $"This {payload.Edition} license expired on {payload.Expires:d}. Renew it to keep premium features and support.");
        }

        return new LicenseStatus(LicenseState.Valid, payload,
            $"{payload.Edition} license for {payload.Name}. Premium features and support are active{(payload.Expires is { } until ? $" until {until:d}" : "")}.");
    }

    /// <summary>Verifies a key, returning its payload on success.</summary>
    public static bool TryVerify(string key, string publicKey, out LicensePayload? payload, out string error)
    {
        payload = null;
        // Normalize first so a key wrapped across lines still splits into exactly prefix, payload
        // and signature.
        var parts = Normalize(key).Split('.');
        // The prefix doubles as the scheme version, so a key for another scheme is refused before
        // any decoding.
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            error = "This doesn't look like a SyviTix license key. Keys start with SYNW1.";
            return false;
        }

        byte[] data, sig;
        try
        {
            data = FromBase64Url(parts[1]);
            sig = FromBase64Url(parts[2]);
        }
        catch (FormatException)
        {
            error = "The license key is damaged. Copy it again, including every character.";
            return false;
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            // Any import failure, including an empty or malformed override key, ends in an error
            // result instead of an exception.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        }
        catch (Exception)
        {
            error = "This build of SyviTix has no license public key, so keys can't be checked.";
            return false;
        }

        // VerifyData with a byte array expects the fixed r||s form that SignData produces by
        // default, so a DER-encoded signature fails here rather than throwing.
        if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256))
        {
            error = "The license key is not valid. Check that you copied all of it.";
            return false;
        }

        try
        {
            // Deserialize only after the signature passes, so unsigned or altered JSON never
            // becomes a payload.
            payload = JsonSerializer.Deserialize<LicensePayload>(data, Json);
        }
        catch (JsonException)
        {
            payload = null;
        }

        // A signed payload can still lack the fields the status messages need; treat that as
        // invalid rather than as premium.
        if (payload is null || string.IsNullOrWhiteSpace(payload.Name) || string.IsNullOrWhiteSpace(payload.Edition))
        {
            error = "The license key is signed but its contents are incomplete.";
            payload = null;
            return false;
        }

        error = "";
        return true;
    }

    /// <summary>Issues a key for a payload, signed with the given private key.</summary>
    public static string Issue(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact bytes; the payload is never re-serialized before
        // verifying.
        var data = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var sig = privateKey.SignData(data, HashAlgorithmName.SHA256);
        return $"{Prefix}.{ToBase64Url(data)}.{ToBase64Url(sig)}";
    }

    /// <summary>Removes every whitespace character. Keys are pasted, and line wraps creep in.</summary>
    public static string Normalize(string key)
    {
        var sb = new StringBuilder(key.Length);
        // Trim is redundant with the whitespace filter below but harmless.
        foreach (var c in key.Trim())
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    private static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        // Undo the URL-safe alphabet before decoding; a bad character or length still throws
        // FormatException, which TryVerify reports as a damaged key.
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding restores what ToBase64Url trimmed: a 22-char part gets 2 '=', a 23-char part 1,
        // and a multiple of 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
