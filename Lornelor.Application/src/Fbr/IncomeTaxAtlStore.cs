using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// FBR's income tax ATL, read from FBR's workbook and kept as a sorted file of encoded tax
/// numbers, so a number can be looked up without loading the whole list.
/// </summary>
public sealed class IncomeTaxAtlStore : IIncomeTaxAtl, IDisposable
{
    public const string SourceUrl = "https://download.fbr.gov.pk/IT/ATL_IT.xlsx";

    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// How long a list replaced by a newer one is kept on disk.
    /// </summary>
    public static readonly TimeSpan KeepOldListFor = TimeSpan.FromDays(3);

    private readonly object _gate = new();
    private FileStream? _index;
    private long _count;
    private Meta _meta;
    private int _updating;
    private string? _status;
    private CancellationTokenSource? _daily;

    /// <param name="sourceUrl">Where FBR's workbook is fetched from (setting Fbr:AtlUrl); FBR's own
    /// address when not given.</param>
    public IncomeTaxAtlStore(string folder, string? sourceUrl = null)
    {
        _folder = folder;
        _sourceUrl = string.IsNullOrWhiteSpace(sourceUrl) ? SourceUrl : sourceUrl.Trim();
        // A missing or unreadable meta file gives empty values, so the first check downloads.
        _meta = ReadMeta() ?? new Meta(null, null, 0, 0, null, null);
        OpenIndex();
        DeleteOldLists(DateTime.Now);
    }

    private readonly string _folder;

    private readonly string _sourceUrl;

    private string Folder => _folder;

    private string IndexPath => Path.Combine(Folder, "atl-income-tax.bin");

    private string MetaPath => Path.Combine(Folder, "atl-income-tax.json");

    /// <summary>
    /// Keeps a copy of the list as it is now, named after the list's date, for
    /// <see cref="KeepOldListFor"/>.
    /// </summary>
    public void KeepAsOld(DateTime now)
    {
        if (!File.Exists(IndexPath))
        {
            return;
        }

        // Two updates with the same list date write to the same copy.
        var keep = Path.Combine(Folder, $"atl-income-tax-old-{(_meta.ListDate ?? now):yyyy-MM-dd}.bin");

        // Copied and not moved: a task might still be reading the list it started out with.
        File.Copy(IndexPath, keep, overwrite: true);
        // File.Copy keeps the source's write time; setting it to now makes the three days count
        // from when the list was replaced.
        File.SetLastWriteTime(keep, now);
    }

    /// <summary>
    /// Deletes the old lists kept for at least <see cref="KeepOldListFor"/>. Returns
    /// how many.
    /// </summary>
    public int DeleteOldLists(DateTime now)
    {
        var deleted = 0;
        try
        {
            // A missing folder gives no files rather than an error.
            foreach (var old in Directory.Exists(Folder) ? Directory.GetFiles(Folder, OldListPattern) : [])
            {
                // Age is judged by write time, so a copy goes once it is three days old.
                if (now - File.GetLastWriteTime(old) >= KeepOldListFor)
                {
                    TryDelete(old);
                    deleted++;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return deleted;
    }

    private const string OldListPattern = "atl-income-tax-old-*.bin";

    /// <summary>
    /// The file names of the old lists this keeps, oldest first by file name, which holds
    /// the list's date.
    /// </summary>
    public IReadOnlyList<string> OldLists =>
        Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, OldListPattern).Select(Path.GetFileName).OfType<string>().Order().ToList()
            : [];

    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            // TLS 1.2, and both kinds of compressed reply accepted.
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12,
            },
            AutomaticDecompression = DecompressionMethods.All,
        };
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(90),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) LORNELOR");
        return client;
    }

    public IncomeTaxAtlInfo Info =>
        new(_meta.ListDate, _count > 0 ? (int)_count : 0, _meta.CheckedOn, _status, Volatile.Read(ref _updating) == 1,
            _meta.LastModified?.LocalDateTime);

    /// <summary>
    /// Fires after a scheduled check of the list: told true when it succeeded. A failure is
    /// told only once until a check succeeds again.
    /// </summary>
    public event Action<IncomeTaxAtlInfo, bool>? OpeningCheckDone;

    /// <summary>
    /// Starts keeping the list up to date on its own: every ten minutes it looks whether an
    /// update is due, and deletes old lists that are no longer kept.
    /// </summary>
    public void StartDailyCheck()
    {
        // A second call does nothing while a loop is running.
        if (_daily is not null)
        {
            return;
        }

        _daily = new CancellationTokenSource();
        var token = _daily.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // Lets the app finish opening first.
                await Task.Delay(TimeSpan.FromSeconds(15), token);
                DateTime? failedAt = null;
                while (!token.IsCancellationRequested)
                {
                    var now = DateTime.Now;
                    if (IncomeTaxAtlSchedule.IsDue(_meta.CheckedOn, now, _count > 0))
                    {
                        // One try an hour after a failure; and the failure is
                        // said once, not at every try after it.
                        if (failedAt is null || now - failedAt.Value >= TimeSpan.FromHours(1))
                        {
                            var result = await UpdateAsync(force: false, token);
                            // Only replies starting with "Couldn't" count as failures, so
                            // "Stopped.", "Already getting…" and "hasn't changed" all count as
                            // success; this must stay in step with UpdateAsync's wording.
                            var ok = !result.StartsWith("Couldn't", StringComparison.Ordinal);
                            // Success is always told; a failure only when it follows a success or
                            // is the first.
                            if (ok || failedAt is null)
                            {
                                OpeningCheckDone?.Invoke(Info, ok);
                            }

                            // The hour is counted from when the failed try ended, not from when it
                            // began.
                            failedAt = ok ? null : DateTime.Now;
                        }
                    }

                    DeleteOldLists(DateTime.Now);
                    await Task.Delay(TimeSpan.FromMinutes(10), token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// Asks FBR whether its list changed since it was last fetched (by ETag, last-modified
    /// time and size), and if so, or when forced, downloads it and rebuilds the index.
    /// Returns a line telling how it went.
    /// </summary>
    public async Task<string> UpdateAsync(bool force, CancellationToken cancellationToken)
    {
        // Only one update runs at a time; finally clears the flag on every outcome.
        if (Interlocked.CompareExchange(ref _updating, 1, 0) == 1)
        {
            return "Already getting FBR's list.";
        }

        var download = Path.Combine(Folder, "ATL_IT.download.xlsx");
        var building = Path.Combine(Folder, "atl-income-tax.building");
        try
        {
            Directory.CreateDirectory(Folder);

            _status = "Asking FBR whether the list changed…";
            using var head = new HttpRequestMessage(HttpMethod.Head, _sourceUrl);
            using var probe = await Http.SendAsync(head, cancellationToken);
            probe.EnsureSuccessStatusCode();

            var etag = probe.Headers.ETag?.Tag;
            var lastModified = probe.Content.Headers.LastModified;
            var length = probe.Content.Headers.ContentLength ?? 0;
            // A download is skipped only when an index exists and ETag, last-modified time and
            // size all match. Without an index, as on first run, it always downloads. A missing
            // Content-Length counts as 0.
            if (!force && _count > 0 && etag == _meta.ETag && lastModified == _meta.LastModified && length == _meta.Length)
            {
                // The check time is saved even when nothing changed, so the schedule sees that a
                // check was made.
                _meta = _meta with { CheckedOn = DateTime.Now };
                WriteMeta(_meta);
                return _status = "FBR's list hasn't changed.";
            }

            // 1048576 is 1024 × 1024, so 52,428,800 bytes shows as "50 MB".
            _status = $"Downloading FBR's list ({length / 1048576.0:N0} MB)…";
            using (var get = await Http.GetAsync(_sourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                get.EnsureSuccessStatusCode();
                await using (var incoming = await get.Content.ReadAsStreamAsync(cancellationToken))
                await using (var file = File.Create(download))
                {
                    await incoming.CopyToAsync(file, cancellationToken);
                }
            }

            _status = "Reading FBR's list…";
            var count = await Task.Run(() => BuildIndex(download, building, cancellationToken), cancellationToken);
            // Throwing lands in the catch below, and finally deletes the built file, so the
            // current index stays in use.
            if (count < 1000)
            {
                throw new InvalidDataException($"FBR's file had only {count} numbers; the list LORNELOR has was kept.");
            }

            lock (_gate)
            {
                // The handle is closed before the file under it is copied and replaced.
                _index?.Dispose();
                _index = null;

                // Code that's already running still has the old list open.
                KeepAsOld(DateTime.Now);

                // The built file is in the same folder, so the index is replaced in one step.
                File.Move(building, IndexPath, overwrite: true);
                OpenIndex();
            }

            // The copy just kept has today's write time, so this deletes only older copies.
            DeleteOldLists(DateTime.Now);

            // The list's date comes from the server's last-modified time, or today when it gave
            // none.
            _meta = new Meta(etag, lastModified, length, count, (lastModified?.LocalDateTime ?? DateTime.Now).Date, DateTime.Now);
            WriteMeta(_meta);
            return _status = $"Updated: {count:N0} taxpayers on the list of {_meta.ListDate:dd MMM yyyy}.";
        }
        catch (OperationCanceledException)
        {
            return _status = "Stopped.";
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost message.
            return _status = $"Couldn't get FBR's list: {ex.GetBaseException().Message}. LORNELOR keeps the list it has and tries again later.";
        }
        finally
        {
            // Temporary files are removed whatever the outcome; after a successful move the built
            // file no longer exists.
            TryDelete(download);
            TryDelete(building);
            Volatile.Write(ref _updating, 0);
        }
    }

    /// <summary>
    /// Reads the tax numbers out of the second column of every worksheet in FBR's workbook,
    /// encodes each number into eight bytes, sorts them and writes each once, so a tax
    /// number can be looked for on the file itself without loading it as a whole.
    /// </summary>
    internal static int BuildIndex(string xlsxPath, string indexPath, CancellationToken cancellationToken)
    {
        // The capacity is set ahead so the list isn't copied as it grows; it still grows past this
        // if needed.
        var numbers = new List<long>(11_000_000);
        using (var archive = ZipFile.OpenRead(xlsxPath))
        {
            var sharedKeys = ReadSharedKeys(archive);
            // Every worksheet part in the workbook is read, not only the first.
            foreach (var entry in archive.Entries.Where(static e =>
                         e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var stream = entry.Open();
                using var reader = XmlReader.Create(stream, new XmlReaderSettings
                {
                    IgnoreWhitespace = true,
                    IgnoreComments = true,
                });

                // The cell count starts again for each worksheet.
                var cell = 0;
                var shared = false;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (reader.LocalName)
                    {
                        case "row":
                            cell = 0;
                            break;

                        case "c":
                            cell++;
                            shared = reader.GetAttribute("t") == "s";
                            break;

                        case "v":
                            // cell counts the <c> elements since the last <row>, so this takes the
                            // value inside the row's second cell element.
                            // A text cell holds an index into the shared-string table.
                            if (cell == 2)
                            {
                                var text = reader.ReadElementContentAsString();
                                long key = 0;
                                if (shared
                                        ? int.TryParse(text, out var at) && (uint)at < (uint)sharedKeys.Count && (key = sharedKeys[at]) != 0
                                        : IncomeTaxAtlKey.TryEncode(text, out key))
                                {
                                    numbers.Add(key);
                                }
                            }

                            break;
                    }
                }
            }
        }

        numbers.Sort();

        var count = 0;
        using (var output = new BinaryWriter(File.Create(indexPath)))
        {
            // -1 stands for "nothing written yet"; the first key is always written unless it
            // equals -1.
            long previous = -1;
            foreach (var key in numbers)
            {
                // Each number is written once.
                if (key != previous)
                {
                    output.Write(key);
                    previous = key;
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The workbook's shared strings, each kept as its key (0 when it isn't an NTN or CNIC), so
    /// the names in the table aren't held as text.
    /// </summary>
    private static List<long> ReadSharedKeys(ZipArchive archive)
    {
        var keys = new List<long>();
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return keys;
        }

        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream);
        reader.MoveToContent();
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
            {
                IncomeTaxAtlKey.TryEncode(((XElement)XNode.ReadFrom(reader)).Value, out var key);
                keys.Add(key);
            }
            else
            {
                reader.Read();
            }
        }

        return keys;
    }

    private void OpenIndex()
    {
        try
        {
            if (File.Exists(IndexPath))
            {
                // FileShare.Delete lets the file be replaced or deleted while this or another
                // reader still has it open.
                _index = new FileStream(IndexPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete, 4096, FileOptions.RandomAccess);
                // Each number takes eight bytes, so an 80,000,000-byte file holds 10,000,000
                // numbers; trailing bytes short of eight are not counted.
                _count = _index.Length / sizeof(long);
                return;
            }
        }
        catch
        {
        }

        _index = null;
        _count = 0;
    }

    private Meta? ReadMeta()
    {
        try
        {
            return File.Exists(MetaPath) ? JsonSerializer.Deserialize<Meta>(File.ReadAllText(MetaPath)) : null;
        }
        catch
        {
            return null;
        }
    }

    private void WriteMeta(Meta meta)
    {
        try
        {
            File.WriteAllText(MetaPath, JsonSerializer.Serialize(meta));
        }
        catch
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when the NTN or CNIC is on the list, false when it is not; null when there is no list
    /// to look in, or the text is not an NTN or a CNIC. The sorted file is searched in place.
    /// </summary>
    public bool? Contains(string ntnOrCnic)
    {
        if (!IncomeTaxAtlKey.TryEncode(ntnOrCnic, out var key))
        {
            return null;
        }

        lock (_gate)
        {
            if (_index is null || _count <= 0)
            {
                return null;
            }

            var buffer = new byte[sizeof(long)];
            long low = 0, high = _count - 1;
            while (low <= high)
            {
                var middle = low + (high - low) / 2;
                _index.Seek(middle * sizeof(long), SeekOrigin.Begin);
                _index.ReadExactly(buffer);
                // BinaryWriter wrote each number little-endian.
                var found = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(buffer);
                if (found == key)
                {
                    return true;
                }

                if (found < key)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return false;
        }
    }

    public void Dispose()
    {
        // Cancelling ends the loop's delay with OperationCanceledException, which the loop
        // catches.
        _daily?.Cancel();
        lock (_gate)
        {
            _index?.Dispose();
            _index = null;
        }
    }

    private sealed record Meta(string? ETag, DateTimeOffset? LastModified, long Length, int Count, DateTime? ListDate,
        DateTime? CheckedOn);
}
