using System.IO;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// Owns the on-disk license and the current verification result. The public key is always
/// explicit so the same store works against the baked-in key in the app and any override
/// supplied from configuration.
/// </summary>
public sealed class LicenseStore
{
    private LicenseCheckResult _current;
    private IEntitlementSource? _storeSource;
    private EntitlementState _storeEntitlement = EntitlementState.None;

    public LicenseStore(string? publicKeySpkiBase64 = null, string? licenseFilePath = null)
    {
        // The fallback repeats LicensePublicKey.SpkiBase64, so both must change together when the
        // key rotates.
        PublicKey = publicKeySpkiBase64
            ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE19nZxYmfF4wLV2PwSDYPRZFY0" +
               "KY85o3HkbEPrC3weel2LcovlAt1Joax51VXakN7uU07LZF9GvT/tlcaS7gZQA==";
        FilePath = licenseFilePath ?? DefaultFilePath;
        // The constructor verifies at once, so Current is never null and reflects the file as of
        // construction.
        _current = Reload();
    }

    public event EventHandler? Changed;

    /// <summary>The key the running binary trusts.</summary>
    public string PublicKey { get; }

    public string FilePath { get; }

    public LicenseCheckResult Current => _current;

    /// <summary>The combined entitlement of the license file and the store purchase.</summary>
    public EntitlementState Entitlement =>
        EntitlementResolver.Resolve(
            [LicenseFileEntitlementSource.FromResult(_current), _storeEntitlement],
            DateTimeOffset.Now);

    public bool IsLicensed => Entitlement.IsActive;

    /// <summary>The quota rules that apply right now.</summary>
    public FreeTierPolicy Policy =>
        IsLicensed ? FreeTierPolicy.Unlimited : FreeTierPolicy.Default;

    /// <summary>Uses the given provider as the source of store entitlements.</summary>
    public void UseStoreEntitlements(IStoreEntitlementProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        _storeSource = new StoreEntitlementSource(provider);
    }

    /// <summary>Re-reads the store entitlement, if a store is in use, and reports whether the app is licensed.</summary>
    public async Task<bool> RefreshStoreEntitlementAsync(CancellationToken cancellationToken = default)
    {
        // Without a store source, this only reports the license-file state and raises no event.
        if (_storeSource is null)
        {
            return IsLicensed;
        }

        // The await does not resume on the caller's context, so Changed may fire on a thread-pool
        // thread.
        _storeEntitlement = await _storeSource.GetEntitlementAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        return IsLicensed;
    }

    /// <summary>Re-reads the license file and re-verifies it (e.g. after activation).</summary>
    public LicenseCheckResult Reload()
    {
        if (!File.Exists(FilePath))
        {
            // A missing file is reported as NotFound, not as an error, so a first run shows the
            // free tier.
            _current = LicenseCheckResult.Fail(LicenseStatus.NotFound, "尚未激活。");
            return _current;
        }

        string text;
        try
        {
            text = File.ReadAllText(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures are reported as Malformed rather than thrown, so construction never
            // fails on a locked file.
            _current = LicenseCheckResult.Fail(LicenseStatus.Malformed, "无法读取许可证文件：" + ex.Message);
            return _current;
        }

        // Verification uses the hashed machine code, so a file copied to another machine is
        // rejected as MachineMismatch.
        _current = LicenseVerifier.Verify(text, PublicKey, MachineId);
        return _current;
    }

    /// <summary>
    /// Verifies a license; when it is valid, writes it to disk. The result becomes the current one.
    /// </summary>
    public LicenseCheckResult Activate(string licenseText)
    {
        LicenseCheckResult a = LicenseVerifier.Verify(licenseText, PublicKey, MachineId);
        // Only a valid license is written; an invalid one still replaces Current so the UI shows
        // the reason.
        if (a.IsValid)
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The original text is saved unchanged, so Reload verifies exactly what was activated.
            File.WriteAllText(FilePath, licenseText);
        }

        _current = a;
        Changed?.Invoke(this, EventArgs.Empty);
        return a;
    }

    /// <summary>Removes the on-disk license (e.g. */注销*) and resumes the free tier.</summary>
    public void Deactivate()
    {
        // Deletion failures are swallowed; the in-memory state still becomes NotFound until the
        // next Reload reads the file again.
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        _current = LicenseCheckResult.Fail(LicenseStatus.NotFound, "已注销授权。");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>许可证文件的默认位置：当前用户的本地应用数据目录。</summary>
    public static string DefaultFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UnZipTool",
            "license.json");

    /// <summary>本机身份码，取自 <see cref="MachineCode.Current"/>。</summary>
    public static string MachineId => MachineCode.Current;


// 生成一对 ES256 密钥（私钥 PKCS#8 Base64；客户端只嵌公钥 SPKI Base64）。
        // 返回 (privateKeyPkcs8B64, publicKeySpkiB64)。
        public static (string PrivateKeyPkcs8Base64, string PublicKeySpkiBase64) GenerateKeyPair()
        {
            // The curve is P-256, which ES256 requires and which matches the verifier.
            using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            return (System.Convert.ToBase64String(key.ExportPkcs8PrivateKey()), System.Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        }
}
