using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common.Storage;

public static class LogoUrlResolver
{
    /// <summary>
    /// Blank paths give null. Any other stored value that is not an object key, such as a local
    /// disk path or a full URL, is never returned as it is.
    /// </summary>
    public static string? Resolve(IObjectStorage objectStorage, string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath))
            return null;

        if (ObjectStoragePaths.IsObjectKey(logoPath))
        {
            // Prefer a public URL when one is available; otherwise
            // serve through the /api/company/logo endpoint.
            var publicUrl = objectStorage.GetPublicUrl(logoPath);
            if (!string.IsNullOrWhiteSpace(publicUrl))
                return publicUrl;

            // Relative address with no leading slash.
            return "api/company/logo";
        }
        return "api/company/logo";
    }
}
