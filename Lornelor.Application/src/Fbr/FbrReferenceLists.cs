/*
 * Fetches FBR reference lists through IFbrInvoiceService and caches them as JSON stamped with the
 * UTC fetch time. Sale types and provinces use fixed keys. Other lists go through DatedAsync,
 * whose keys carry a generation number read from the cache. Each lookup reads the cache first,
 * asks FBR on a miss, and returns (Id, Text) tuples.
 */
using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Caching;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

public sealed class FbrReferenceLists(IAppCache cache, IFbrInvoiceService fbr)
{
    /// <summary>
    /// Expiry passed with each dated entry; fixed-list writes do not pass it.
    /// </summary>
    public static readonly TimeSpan DatedFor = TimeSpan.FromHours(24);

    internal static readonly string SaleTypesKey = CacheKeys.Fbr("saletypes");
    internal static readonly string ProvincesKey = CacheKeys.Fbr("provinces");
    /// <summary>
    /// Its value is built into every dated key, so changing it makes earlier dated entries
    /// unreachable.
    /// </summary>
    internal static readonly string DatedGenerationKey = CacheKeys.Fbr("gen");

    public Task<IReadOnlyList<(int Id, string Text)>?> SaleTypesAsync(string token, CancellationToken ct) =>
        FixedAsync(SaleTypesKey, token, "v1/transtypecode",
                   "transactioN_TYPE_ID", "transactioN_DESC", ct);

    public Task<IReadOnlyList<(int Id, string Text)>?> ProvincesAsync(string token, CancellationToken ct) =>
        FixedAsync(ProvincesKey, token, "v1/provinces",
                   "stateProvinceCode", "stateProvinceDesc", ct);

    public async Task<IReadOnlyList<(int Id, string Text)>?> DatedAsync(
        string key, string token, string pathAndQuery, string idName, string descName, CancellationToken ct)
    {
        // A missing or non-numeric value counts as generation 0.
        long generation = long.TryParse(await cache.GetStringAsync(DatedGenerationKey, ct),
                                        out long value) ? value : 0;
        // Example: generation 3 and key "x" give CacheKeys.Fbr("g3:x").
        string fullKey = CacheKeys.Fbr($"g{generation}:{key}");

        if (Read(await cache.GetStringAsync(fullKey, ct)) is { } kept)
            return Rows(kept.Items);

        var fresh = await AskFbrAsync(token, pathAndQuery, idName, descName, ct);
        // Unlike FixedAsync, an empty list is still cached here; only a failed fetch is skipped.
        if (fresh is not null)
            await cache.SetStringAsync(fullKey, Write(fresh), DatedFor, ct);
        return fresh is null ? null : Rows(fresh);
    }

    public async Task<IReadOnlyList<FbrFixedListInfo>> InfoAsync(CancellationToken ct)
    {
        // Only reads the cache and never calls FBR; a missing or unreadable entry gives a null
        // count and time.
        var saleTypes = Read(await cache.GetStringAsync(SaleTypesKey, ct));
        var provinces = Read(await cache.GetStringAsync(ProvincesKey, ct));
        return
        [
            new FbrFixedListInfo("Sale types", saleTypes?.Items.Count, saleTypes?.TakenUtc),
            new FbrFixedListInfo("Provinces", provinces?.Items.Count, provinces?.TakenUtc),
        ];
    }

    public async Task ClearAsync(bool alsoDated, CancellationToken ct)
    {
        await cache.RemoveAsync(SaleTypesKey, ct);
        await cache.RemoveAsync(ProvincesKey, ct);

        if (alsoDated)
            await cache.IncrementAsync(DatedGenerationKey, ct);
    }

    private async Task<IReadOnlyList<(int Id, string Text)>?> FixedAsync(
        string key, string token, string pathAndQuery, string idName, string descName, CancellationToken ct)
    {
        // An empty cached list counts as a miss, so FBR is asked again.
        if (Read(await cache.GetStringAsync(key, ct)) is { Items.Count: > 0 } kept)
            return Rows(kept.Items);

        var fresh = await AskFbrAsync(token, pathAndQuery, idName, descName, ct);

        // Empty results are returned but not stored, so the next call retries.
        if (fresh is { Count: > 0 })
            await cache.SetStringAsync(key, Write(fresh), ct: ct);

        return fresh is null ? null : Rows(fresh);
    }

    private async Task<List<FbrListItem>?> AskFbrAsync(
        string token, string pathAndQuery, string idName, string descName, CancellationToken ct)
    {
        var oldList = await fbr.GetReferenceAsync(token, pathAndQuery, ct);
        // A failed call, a non-array root or malformed JSON all return null, which callers pass
        // on.
        if (oldList.IsFailure) return null;

        try
        {
            JsonDocument jsonDocument;
            using (jsonDocument = JsonDocument.Parse(oldList.Value,
                                           new JsonDocumentOptions { AllowTrailingCommas = true }))
            {
                if (jsonDocument.RootElement.ValueKind != JsonValueKind.Array)
                    return null;

                var items = new List<FbrListItem>();
                foreach (var item in jsonDocument.RootElement.EnumerateArray())
                {
                    // Non-object array entries are skipped rather than failing the whole list.
                    if (item.ValueKind != JsonValueKind.Object) continue;

                    // A missing or non-integer id becomes 0; a missing description becomes empty
                    // text, otherwise it is trimmed.
                    int id = item.TryGetProperty(idName, out var idE) && idE.TryGetInt32(out int n) ? n : 0;
                    string desc = item.TryGetProperty(descName, out var dE) ? dE.ToString().Trim() : string.Empty;

                    items.Add(new FbrListItem(id, desc));
                }

                return items;
            }
        }
        catch (JsonException) { return null; }
    }

    private static string Write(List<FbrListItem> items) =>
        JsonSerializer.Serialize(new Kept(DateTime.UtcNow, items));

    private static Kept? Read(string? json)
    {
        // Blank text, bad JSON or a null Items list all count as a cache miss.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var kept = JsonSerializer.Deserialize<Kept>(json);
            return kept is not null && kept.Items is not null ? kept : null;
        }
        catch (JsonException) { return null; }
    }

    private static IReadOnlyList<(int Id, string Text)> Rows(List<FbrListItem> items) =>
        items.Select(i => (i.Id, i.Desc)).ToList();

    /// <summary>
    /// The cached shape holds the list plus the UTC time Write stored it, which InfoAsync reports.
    /// </summary>
    private sealed record Kept(DateTime TakenUtc, List<FbrListItem> Items);
}
