namespace Lornelor.Application.Common.Interfaces;

public interface IFileStorageService
{
    Task<string> SaveImageAsync(byte[] imageData, string fileName, CancellationToken cancellationToken = default);
    Task<byte[]> LoadImageAsync(string filePath, CancellationToken cancellationToken = default);
    Task DeleteFileAsync(string filePath, CancellationToken cancellationToken = default);
    string GetDatabasePath();
    string GetBackupDirectory();
    string GetLogsDirectory();
    string GetImagesDirectory();

    /// <summary>
    /// Takes a file that was uploaded straight to storage and files it under the given name.
    /// The bytes never go through the API.
    ///
    /// <para>Returns the stored key, and the size as it's read off disk — the server's
    /// word for how big it is, not the client's. Null when there's nothing at that key.
    /// </para>
    ///
    /// <para>Stores without a notion of uploading fall back to reading the bytes, which
    /// is what every store did before direct upload existed.</para>
    /// </summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    Task<(string Key, long Size)?> AdoptUploadAsync(
        string uploadedKey, string fileName, string? key = null, CancellationToken cancellationToken = default)
        => Task.FromResult<(string Key, long Size)?>(null);

    /// <summary>
    /// The same, for callers that name a size limit: a file over <paramref name="maxBytes"/> is
    /// removed again and reads as not there; null takes any size (the caller checks it).
    /// </summary>
    async Task<(string path, long size)?> AdoptUploadAsync(
        string uploadedKey, string fileName, long? maxBytes, CancellationToken cancellationToken = default)
    {
        if (await AdoptUploadAsync(uploadedKey, fileName, (string?)null, cancellationToken) is not { } adopted)
            return null;
        if (maxBytes is { } max && adopted.Size > max)
        {
            await DeleteFileAsync(adopted.Key, cancellationToken);
            return null;
        }
        return (adopted.Key, adopted.Size);
    }
}
