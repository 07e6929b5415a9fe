namespace Lornelor.Application.Common.Options;

public sealed class CloudflareR2Options
{
    public const string SectionName = "CloudflareR2";

    public string AccountId { get; set; } = string.Empty;

    public string AccessKeyId { get; set; } = string.Empty;

    public string SecretAccessKey { get; set; } = string.Empty;

    public string BucketName { get; set; } = string.Empty;

    /// <summary>
    /// Optional endpoint override. When left empty the standard R2 endpoint is
    /// built from <see cref="AccountId"/>
    /// (<c>https://{account}.r2.cloudflarestorage.com</c>).
    /// </summary>
    public string? ServiceUrl { get; set; }

    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>URL of the license worker.</summary>
    public string LicenseWorkerUrl { get; set; } = string.Empty;

    /// <summary>Shared secret for calls to the license worker.</summary>
    public string LicenseWorkerSecret { get; set; } = string.Empty;

    /// <summary>
    /// Independent of IsConfigured; storage can be set up without the license worker, and the other
    /// way round.
    /// </summary>
    public bool IsLicenseWorkerConfigured =>
        !string.IsNullOrWhiteSpace(LicenseWorkerUrl) &&
        !string.IsNullOrWhiteSpace(LicenseWorkerSecret);

    /// <summary>
    /// PublicBaseUrl and ServiceUrl are not required; each has its own fallback.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(AccountId) &&
        !string.IsNullOrWhiteSpace(AccessKeyId) &&
        !string.IsNullOrWhiteSpace(SecretAccessKey) &&
        !string.IsNullOrWhiteSpace(BucketName);

    /// <summary>
    /// Resolves the S3 service URL: an explicit <see cref="ServiceUrl"/>
    /// wins, otherwise the standard R2 endpoint is derived from
    /// <see cref="AccountId"/>. Trailing slashes are trimmed.
    /// </summary>
    public string ResolveServiceUrl()
    {
        if (!string.IsNullOrWhiteSpace(ServiceUrl))
            return ServiceUrl.TrimEnd('/');
        // AccountId is trimmed so stray spaces in configuration do not end up in the host name.
        return $"https://{AccountId.Trim()}.r2.cloudflarestorage.com";
    }
}
