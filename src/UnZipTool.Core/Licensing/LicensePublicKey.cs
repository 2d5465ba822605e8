namespace UnZipTool.Core.Licensing;

/// <summary>
/// The baked-in public half of the license signing key pair. The private half never enters
/// the app binary. Clients verify with this key only.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>The public key as Base64 SubjectPublicKeyInfo.</summary>
    public const string SpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE19nZxYmfF4wLV2PwSDYPRZFY0" +
        "KY85o3HkbEPrC3weel2LcovlAt1Joax51VXakN7uU07LZF9GvT/tlcaS7gZQA==";

    /// <summary>
    /// Always true with the constant above; the check guards the case where the key is left empty
    /// in a build.
    /// </summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(SpkiBase64);
}
