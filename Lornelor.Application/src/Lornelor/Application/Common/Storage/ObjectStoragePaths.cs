namespace Lornelor.Application.Common.Storage;

public static class ObjectStoragePaths
{
    /// <summary>File name (without extension) of a tenant's uploaded logo artwork.</summary>
    public const string CompanyLogoFileName = "company_logo";

    /// <summary>Bucket prefix for one tenant (business): every file it owns lives here.</summary>
    public static string ShopPrefix(Guid companyId) => $"c-{companyId:N}/";

    /// <summary>
    /// One tenant's prefix for in-flight uploads, which are not part of the
    /// tenant's files until they are read and promoted.
    /// </summary>
    public static string UploadPrefix(Guid companyId) => $"incoming/c-{companyId:N}/";

    /// <summary>
    /// Stored with no extension, under the tenant's own prefix.
    /// </summary>
    public static string CompanyLogo(Guid companyId) => $"c-{companyId:N}/images/{CompanyLogoFileName}";

    /// <summary>The single release manifest every Windows build reads to find the latest version.</summary>
    public const string WindowsUpdateManifestKey = "updates/windows-cloud/releases.json";

    /// <summary>Logical update channel used by shipped desktop builds.</summary>
    public const string WindowsUpdateChannel = "windows-x64";

    /// <summary>Zip package bytes for a given desktop version.</summary>
    public static string WindowsUpdatePackageKey(string version)
    {
        // A blank version maps to "unknown". "1.4.2" gives
        // updates/windows-cloud/LORNELOR-1.4.2-win-x64.zip.
        var safeVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
        return $"updates/windows-cloud/LORNELOR-{safeVersion}-win-x64.zip";
    }

    /// <summary>The cloud-business installer.</summary>
    public const string CloudSetupKey = "downloads/Lornelor-Cloud-Setup.exe";

    /// <summary>The address the installer and a workstation's setup dialog start from.</summary>
    public const string ServerAddressKey = "config/server-address.json";

    /// <summary>The reference-data overlay the server serves to every desktop.</summary>
    public const string WhtRateCardKey = "config/wht-rate-card.json";

    /// <summary>
    /// Safe object prefix for product-images. Output shape:
    /// <c>c-{companyId:N}/images/products/{productId:N}{extension}</c>
    /// </summary>
    public static string ProductImage(Guid companyId, Guid productId, string extension)
    {
        // ".PNG" and "png" both become ".png". A blank extension leaves the key with none.
        var safeExtension = NormalizeExtension(extension);
        return $"c-{companyId:N}/images/products/{productId:N}{safeExtension}";
    }

    /// <summary>
    /// Decides whether a stored value is an object storage key. Absolute paths are local
    /// disk remnants and must never be emitted as links.
    /// </summary>
    public static bool IsObjectKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Rooted paths and backslashes mark local disk paths, so these are rejected before the
        // slash test.
        if (Path.IsPathRooted(path) || path.Contains('\\'))
            return false;

        // A key needs at least one '/', so a bare "logo.png" is not a key. Values starting with
        // "http" are not keys either.
        return path.Contains('/') && !path.StartsWith("http", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Guesses a content-type from a file name's extension, for when the client did not
    /// declare one. Defaults to application/octet-stream.
    /// </summary>
    public static string GuessContentType(string? fileName)
    {
        // A null name falls through to the default. Matching ignores case.
        var extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        return extension switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;

        return extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
    }
}
