/*
 * Tests the update applier on real files. A zip is built in a temp folder, and its SHA-256 goes
 * into a request that is written as JSON and parsed back. The applier must unpack the zip into the
 * install folder and log the install. It must refuse a bad hash, or a request with no install
 * folder, before creating anything.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Lornelor.Update.Core;

namespace Lornelor.Update.Tests;

/// <summary>Apply a downloaded update from a request file.</summary>
public sealed class InstallPackageApplierTests
{
    private static string MakePackage(TempFolder folder, params (string Name, string Text)[] entries)
    {
        var zipPath = folder.File("package.zip");
        // The archive must be disposed before the path is returned, because a ZipArchive in create
        // mode writes its central directory only on dispose; reading it earlier would fail.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return zipPath;
    }

    /// <summary>
    /// Hashes the whole package file, after the archive was closed, and returns the hash as
    /// uppercase hex.
    /// </summary>
    private static string Sha256Of(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task Apply_from_request_file_unzips_package_and_writes_update_log()
    {
        using var folder = new TempFolder();
        var zip = MakePackage(folder, ("LORNELOR.exe", "new exe"), ("lib/readme.txt", "notes"));
        // This is only a path: the folder is not created here, so the applier has to create it.
        var installDir = folder.File("install");
        File.WriteAllText(folder.File("request.json"), new UpdateApplyRequest
        {
            PackageZipPath = zip,
            InstallDirectory = installDir,
            Version = "9.1.0",
            PackageSha256 = Sha256Of(zip)
        }.ToJson());

        var request = UpdateApplyRequest.Parse(File.ReadAllText(folder.File("request.json")))!;
        await InstallPackageApplier.ApplyAsync(request, CancellationToken.None, folder.File("LORNELOR-Setup.exe"));

        Assert.Equal("new exe", File.ReadAllText(Path.Combine(installDir, "LORNELOR.exe")));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(installDir, "lib", "readme.txt")));
        Assert.Contains($"Installed 9.1.0 into {installDir}", File.ReadAllText(UpdateLog.LogPath));
    }

    [Fact]
    public async Task Package_whose_hash_differs_is_refused_before_anything_is_installed()
    {
        using var folder = new TempFolder();
        var zip = MakePackage(folder, ("LORNELOR.exe", "tampered exe"));
        var installDir = folder.File("install");
        // The 64 zeros have the length of a SHA-256 hex digest but do not match the package.
        var request = new UpdateApplyRequest
        {
            PackageZipPath = zip,
            InstallDirectory = installDir,
            Version = "9.2.0",
            PackageSha256 = new string('0', 64)
        };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallPackageApplier.ApplyAsync(request));

        Assert.StartsWith("The downloaded update is damaged", ex.Message);
        // The install folder never appearing shows that the hash is checked before any extraction.
        Assert.False(Directory.Exists(installDir));
    }

    [Fact]
    public async Task Request_without_install_folder_is_refused()
    {
        // Only packageZipPath is given, so the parsed request has no install directory.
        var request = UpdateApplyRequest.Parse("{ \"packageZipPath\": \"package.zip\" }")!;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallPackageApplier.ApplyAsync(request));

        Assert.StartsWith("The update could not be read", ex.Message);
    }
}
