using Lornelor.Application.Features.Vouchers;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lornelor.Update.Core;

/// <summary>
/// keeps the WHT rate card current without a new release per rate change.
///
/// Three layers, so an offline box still has rates and an unreachable box simply
/// keeps whatever it already had. Nobody is asked.
///
///   1. compiled-in  - <see cref="WhtRateCard.Current"/>'s initial value.
///   2. saved        - what the last good fetch left in the local data folder.
///   3. fetched      - twice a day, from the public bucket, itself signed.
/// </summary>
public sealed class WhtRateCardStore
{
    /// <summary>wht-rate-card.json in the local data folder.</summary>
    /// <remarks>
    /// Honours LORNELOR_DATA_DIR: a development sandbox must not read, or overwrite,
    /// the shipped saved rates.
    /// </remarks>
    private static string CachePath =>
        Path.Combine(
            System.Environment.GetEnvironmentVariable("LORNELOR_DATA_DIR") is { Length: > 0 } dir ? dir : LornelorInstallLayout.LocalDataDirectory,
            "wht-rate-card.json");

    /// <summary>
    /// Set once by StartDailyCheck. A non-null value makes later calls return early.
    /// </summary>
    private CancellationTokenSource? _daily;

    /// <summary>
    /// Raised only after a fetched card is accepted by Use and written to disk. It may run on a
    /// thread-pool thread.
    /// </summary>
    public event Action<WhtRateCard>? Updated;

    /// <summary>
    /// Load the last good copy, so a restart still has rates with no network.
    /// </summary>
    public void LoadSaved()
    {
        try
        {
            // No saved file leaves the compiled-in card in place.
            if (!File.Exists(CachePath)) return;
            // A file that does not parse is ignored and the current card stays.
            var card = WhtRateCard.TryParse(File.ReadAllText(CachePath), out _);
            if (card != null) WhtRateCard.Use(card);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Check 20 seconds from now, then every 12 hours. A second call does nothing.
    /// </summary>
    public void StartDailyCheck()
    {
        if (_daily != null) return;
        _daily = new CancellationTokenSource();
        var ct = _daily.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // The first check waits 20 seconds. Cancelling ct ends the loop through
                // OperationCanceledException, caught below.
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                while (!ct.IsCancellationRequested)
                {
                    // CheckAsync swallows its own failures, so a failed fetch still waits the full
                    // 12 hours before the next try.
                    await CheckAsync(ct);
                    await Task.Delay(TimeSpan.FromHours(12), ct);
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>
    /// One fetch. Throws only when cancelled: no network is the normal case on a
    /// kiosk, and it just keeps the rates it already has.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        // Any failure other than cancellation is swallowed and the current card stays. Once ct is
        // cancelled, the exception propagates.
        try
        {
            using var files = new LornelorPublicFiles();
            var bytes = await files.DownloadSignedBytesAsync("config/wht-rate-card.json", ct);
            var raw = bytes is null ? null : Encoding.UTF8.GetString(bytes);

            var card = WhtRateCard.TryParse(raw, out _);
            // A card that Use declines is neither saved nor announced, so the saved file only ever
            // holds a card that was applied.
            if (card is null || !WhtRateCard.Use(card)) return;

            // Saved only after Use succeeds, so LoadSaved on the next start restores the same
            // card.
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            await File.WriteAllTextAsync(CachePath, raw!, ct);
            Updated?.Invoke(card);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
    }
}
