namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Byte store behind attachments and update packages. IsConfigured tells whether a
/// store is available.
/// </summary>
public interface IObjectStorage
{
    /// <summary>
    /// Check IsConfigured first; the other members need a store to be available.
    /// </summary>
    bool IsConfigured { get; }

    Task UploadAsync(string key, Stream content, string contentType, CancellationToken cancellationToken = default);
    Task UploadAsync(string key, byte[] content, string contentType, CancellationToken cancellationToken = default);

    /// <summary>Whole object as bytes.</summary>
    Task<byte[]> DownloadAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>Streams the object to <paramref name="destinationPath"/>.</summary>
    Task<bool> DownloadToFileAsync(string key, string destinationPath,
        IProgress<ObjectDownloadProgress>? progress = null, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// The size is nullable, so callers must handle a null result.
    /// </summary>
    Task<long?> SizeAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// fromKey is left in place, so a move needs a DeleteAsync afterwards.
    /// </summary>
    Task CopyAsync(string fromKey, string toKey, CancellationToken cancellationToken = default);

    /// <summary>Public object URL.</summary>
    string GetPublicUrl(string key);

    /// <summary>Time-limited download link for a private object.</summary>
    Task<string?> GetSignedUrlAsync(string key, TimeSpan expiresIn, CancellationToken cancellationToken = default);
}
