/*
 * Tests license activation, signature verification and the free-tier limits. Each activation code,
 * from blank to a forged envelope, must fail with its own status, leave the store unlicensed and
 * write no file. Each free-tier limit is probed one step past the cap and exactly at it.
 */
using System.Text;
using UnZipTool.Core.Licensing;
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("uzt-license-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ActivationRefusesEveryCodeThatIsNotSignedByTheIssuer()
    {
        var path = Path.Combine(_dir, "license.json");
        var store = new LicenseStore(licenseFilePath: path);
        Assert.Equal(LicenseStatus.NotFound, store.Current.Status);
        Assert.False(store.IsLicensed);
        Assert.Same(FreeTierPolicy.Default, store.Policy);

        var payload = Base64Url("""{"v":1,"id":"T-1","to":"tester"}""");
        // The envelope is structurally valid, but its signature is arbitrary filler, so it must
        // fail signature checking once the armor is complete.
        var forged = Base64Url($$"""{"payload":"{{payload}}","sig":"{{Base64Url(new string('A', 64))}}","alg":"ES256"}""");
        // A BEGIN line without an END line is Malformed; only complete armor gets as far as
        // BadSignature.
        var cases = new (string Code, LicenseStatus Status)[]
        {
            ("   ", LicenseStatus.NotFound),
            ("not*base64url!", LicenseStatus.Malformed),
            ("-----BEGIN UNZIPTOOL LICENSE-----\n" + forged, LicenseStatus.Malformed),
            ("-----BEGIN UNZIPTOOL LICENSE-----\n" + forged + "\n-----END UNZIPTOOL LICENSE-----", LicenseStatus.BadSignature),
        };

        foreach (var (code, status) in cases)
        {
            var result = store.Activate(code);
            Assert.Equal(status, result.Status);
            Assert.False(store.IsLicensed);
        }

        Assert.False(File.Exists(path));
    }

    [Fact]
    public void VerifierNeedsAKeyAndTheEs256Algorithm()
    {
        const string envelope = """{"payload":"e30","sig":"AAAA","alg":"HS256"}""";
        // A whitespace key fails before the algorithm is examined; with the real key, the
        // non-ES256 algorithm is reported as UnsupportedVersion.
        Assert.Equal(LicenseStatus.PublicKeyMissing, LicenseVerifier.Verify(envelope, " ", "machine").Status);
        Assert.Equal(LicenseStatus.UnsupportedVersion, LicenseVerifier.Verify(envelope, LicensePublicKey.SpkiBase64, "machine").Status);
    }

    [Fact]
    public void FreeTierBlocksTheFirstLimitExceededAndPassesAtTheCap()
    {
        var policy = FreeTierPolicy.Default;
        const long MB = 1024 * 1024;

        // 501 MB passes the archive cap, 201 entries pass the count cap, and two 101 MB entries
        // make 202 MB, past 200 MB.
        var bigArchive = FreeTierGuard.Check(policy, 501 * MB, Entries(1, 1));
        Assert.False(bigArchive.Allowed);
        Assert.Contains("压缩包体积", bigArchive.Reason);

        var tooMany = FreeTierGuard.Check(policy, MB, Entries(201, 1));
        Assert.False(tooMany.Allowed);
        Assert.Contains("201 个文件", tooMany.Reason);

        var tooLarge = FreeTierGuard.Check(policy, MB, Entries(2, 101 * MB));
        Assert.False(tooLarge.Allowed);
        Assert.Contains("200 MB", tooLarge.Reason);

        // Exactly 500 MB, 200 entries and 200 MB in total are allowed, so each cap is inclusive.
        Assert.True(FreeTierGuard.Check(policy, 500 * MB, Entries(200, MB)).Allowed);
        Assert.True(FreeTierGuard.Check(policy, WorkOperation.ConvertImage, 100_000, long.MaxValue).Allowed);
    }

    private static List<ArchiveEntryInfo> Entries(int count, long size) =>
        Enumerable.Range(0, count).Select(i => new ArchiveEntryInfo($"f{i}", size, size, null)).ToList();

    /// <summary>
    /// Base64url: standard Base64 with the padding dropped and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
