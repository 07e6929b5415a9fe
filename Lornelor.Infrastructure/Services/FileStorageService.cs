using Lornelor.Application.Common.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Lornelor.Infrastructure.Services;

/// <summary>Files kept in a local folder (setting Storage:Root, default "data" beside the app).</summary>
public sealed class FileStorageService(IConfiguration configuration) : IFileStorageService
{
    /// <summary>
    /// Resolved and created on every access. A relative setting is taken against the current
    /// directory.
    /// </summary>
    string Root => Directory.CreateDirectory(Path.GetFullPath(configuration["Storage:Root"] ?? "data")).FullName;
    string Sub(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public async Task<string> SaveImageAsync(byte[] imageData, string fileName, CancellationToken cancellationToken = default)
    {
        // The Guid prefix keeps names unique, and GetFileName drops any folder part of the name
        // supplied.
        var name = $"{Guid.NewGuid():N}_{Path.GetFileName(fileName)}";
        var path = Path.Combine(Sub("files"), name);
        await File.WriteAllBytesAsync(path, imageData, cancellationToken);
        // The stored path is relative to Root, which is the form Resolve expects.
        return Path.Combine("files", name);
    }

    public Task<byte[]> LoadImageAsync(string filePath, CancellationToken cancellationToken = default) =>
        File.ReadAllBytesAsync(Resolve(filePath), cancellationToken);

    public Task DeleteFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var path = Resolve(filePath);
        // Deleting a file that is not there is not an error.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    string Resolve(string filePath) => Path.GetFullPath(Path.Combine(Root, filePath));

    public string GetDatabasePath() => Path.Combine(Root, "lornelor.db");
    public string GetBackupDirectory() => Sub("backups");
    public string GetLogsDirectory() => Sub("logs");
    public string GetImagesDirectory() => Sub("files");
}
