// Stand-in for the cloud object storage (Cloudflare R2): objects are files in a local folder
// (setting ObjectStorage:Root, default data/objects) and their URLs point at this machine
// (setting ObjectStorage:PublicBaseUrl, default http://127.0.0.1:5080/objects/).
using Lornelor.Application.Common.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Lornelor.Stubs;

public sealed class LocalObjectStorage(IConfiguration configuration) : IObjectStorage
{
    string Root => Directory.CreateDirectory(configuration["ObjectStorage:Root"] ?? Path.Combine("data", "objects")).FullName;
    string PathOf(string key) => Path.Combine(Root, key.Replace('\\', '/').TrimStart('/'));

    public bool IsConfigured => true;

    public async Task UploadAsync(string key, Stream content, string contentType, CancellationToken cancellationToken = default)
    {
        var path = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var file = File.Create(path);
        await content.CopyToAsync(file, cancellationToken);
    }

    public Task UploadAsync(string key, byte[] content, string contentType, CancellationToken cancellationToken = default) =>
        UploadAsync(key, new MemoryStream(content), contentType, cancellationToken);

    public Task<byte[]> DownloadAsync(string key, CancellationToken cancellationToken = default) =>
        File.ReadAllBytesAsync(PathOf(key), cancellationToken);

    public async Task<bool> DownloadToFileAsync(string key, string destinationPath,
        IProgress<ObjectDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var path = PathOf(key);
        if (!File.Exists(path)) return false;
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        await File.WriteAllBytesAsync(destinationPath, bytes, cancellationToken);
        progress?.Report(new ObjectDownloadProgress(bytes.Length, bytes.Length));
        return true;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(key));
        return Task.CompletedTask;
    }

    public Task<long?> SizeAsync(string key, CancellationToken cancellationToken = default)
    {
        var file = new FileInfo(PathOf(key));
        return Task.FromResult(file.Exists ? file.Length : (long?)null);
    }

    public Task CopyAsync(string fromKey, string toKey, CancellationToken cancellationToken = default)
    {
        var to = PathOf(toKey);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Copy(PathOf(fromKey), to, overwrite: true);
        return Task.CompletedTask;
    }

    public string GetPublicUrl(string key) =>
        (configuration["ObjectStorage:PublicBaseUrl"] ?? "http://127.0.0.1:5080/objects/").TrimEnd('/') + "/" + Uri.EscapeDataString(key).Replace("%2F", "/");

    public Task<string?> GetSignedUrlAsync(string key, TimeSpan expiresIn, CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(File.Exists(PathOf(key)) ? GetPublicUrl(key) : null);
}
