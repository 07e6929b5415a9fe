/*
 * Tests release signing. Keys created in temp folders sign a fixed manifest, and Verify must
 * accept it only with a matching trusted public key and refuse altered bytes or signatures. A key
 * file is never replaced. A manifest fetched from a local PublicBucket is refused unless it is
 * signed by a key the files client trusts.
 */
using System.Text;
using Lornelor.Update.Core;

namespace Lornelor.Update.Tests;

/// <summary>Only a manifest signed by a trusted key is installed from.</summary>
[Collection("settings")]
public sealed class ReleaseSignatureTests
{
    private static readonly byte[] Manifest = Encoding.UTF8.GetBytes(
        "{\"line\":\"test\",\"version\":\"9.3.0\",\"packageKey\":\"updates/windows-cloud/LORNELOR-9.3.0-win-x64.zip\",\"packageSha256\":\"00\"}");

    [Fact]
    public void Manifest_signed_by_a_test_key_verifies_only_with_that_key()
    {
        using var folder = new TempFolder();
        using var key = ReleaseSignature.CreateKey(folder.File("keys/test-signing.pem"));
        var signature = ReleaseSignature.Sign(Manifest, key);

        Assert.True(ReleaseSignature.Verify(Manifest, signature, [ReleaseSignature.PublicKeyOf(key)]));
        // When no trusted list is passed, the test key is not accepted.
        Assert.False(ReleaseSignature.Verify(Manifest, signature));
    }

    [Fact]
    public void Tampered_manifest_or_garbled_signature_is_refused()
    {
        using var folder = new TempFolder();
        using var key = ReleaseSignature.CreateKey(folder.File("test-signing.pem"));
        var signature = ReleaseSignature.Sign(Manifest, key);
        var tampered = (byte[])Manifest.Clone();
        // The third-to-last byte is the second '0' of "00", and XOR 1 turns it into '1', a one-bit
        // change.
        tampered[^3] ^= 1;
        // The first entry cannot be parsed as a key; the last assertion passes with this list, so
        // Verify goes on to the next key instead of failing.
        string[] trusted = ["not a key", ReleaseSignature.PublicKeyOf(key)];

        Assert.False(ReleaseSignature.Verify(tampered, signature, trusted));
        Assert.False(ReleaseSignature.Verify(Manifest, "%%%", trusted));
        // Swapping the last eight characters keeps the base64 shape but changes the signature's
        // final bytes.
        Assert.False(ReleaseSignature.Verify(Manifest, signature[..^8] + "AAAAAAA=", trusted));
        // A trailing newline, such as a .sig file may end with, is still accepted.
        Assert.True(ReleaseSignature.Verify(Manifest, signature + "\n", trusted));
    }

    [Fact]
    public void A_signing_key_is_never_overwritten()
    {
        using var folder = new TempFolder();
        var path = folder.File("test-signing.pem");
        using (ReleaseSignature.CreateKey(path)) { }
        var before = File.ReadAllText(path);

        // A second CreateKey at the same path throws IOException and leaves the first key's text
        // unchanged.
        Assert.Throws<IOException>(() => ReleaseSignature.CreateKey(path));
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public async Task Bucket_manifest_not_signed_by_lornelor_is_refused()
    {
        using var folder = new TempFolder();
        using var key = ReleaseSignature.CreateKey(folder.File("test-signing.pem"));
        using var bucket = new PublicBucket();
        bucket.Put("updates/windows-cloud/releases.json", Manifest);
        // The .sig is a valid signature, but by a test key the files client does not trust, so the
        // manifest download throws NotSignedException naming the manifest key.
        bucket.Put("updates/windows-cloud/releases.json.sig", Encoding.UTF8.GetBytes(ReleaseSignature.Sign(Manifest, key)));

        using var files = new LornelorPublicFiles();

        var ex = await Assert.ThrowsAsync<NotSignedException>(() => files.DownloadManifestAsync());
        Assert.Equal("updates/windows-cloud/releases.json", ex.Key);
    }

    [Fact]
    public async Task Bucket_without_manifest_gives_no_manifest_and_missing_package_gives_false()
    {
        using var folder = new TempFolder();
        using var bucket = new PublicBucket();
        using var files = new LornelorPublicFiles();

        Assert.Null(await files.DownloadManifestAsync());
        Assert.False(await files.DownloadPackageAsync("updates/windows-cloud/none.zip", folder.File("none.zip")));
        Assert.False(File.Exists(folder.File("none.zip")));
    }
}
