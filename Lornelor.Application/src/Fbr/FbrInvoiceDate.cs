using System;
using System.Globalization;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Picks the <c>invoiceDate</c> to send to FBR's invoice-posting API.
/// </summary>
/// <remarks>
/// The invoice date must not lie after the current date. The current date is taken as the
/// earlier of the UTC calendar day and the Pakistan (UTC+5) calendar day, and an invoice
/// date later than that is clamped down to it.
/// </remarks>
public static class FbrInvoiceDate
{
    // Windows names the zone "Pakistan Standard Time"; the IANA ID is "Asia/Karachi".
    // Accept either, prefer the Windows ID.
    private static readonly TimeZoneInfo Pakistan = ResolvePakistan();

    private static TimeZoneInfo ResolvePakistan()
    {
        foreach (var id in new[] { "Pakistan Standard Time", "Asia/Karachi" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                // Host does not have the tzdata/Windows ID for this zone.
            }
            catch (InvalidTimeZoneException)
            {
                // Malformed zone data on this host.
            }
        }

        // No usable zone data: build the fixed UTC+5 offset directly.
        // "PKT" is the standard abbreviation (PST is taken by Pacific).
        return TimeZoneInfo.CreateCustomTimeZone("PKT", TimeSpan.FromHours(5), "Pakistan", "Pakistan");
    }

    /// <summary>
    /// Clamps <paramref name="invoiceDate"/> so it is never later than the current date
    /// in both UTC and Pakistan time.
    /// </summary>
    /// <param name="invoiceDate">The invoice's own date (date part is what matters).</param>
    /// <param name="utcNow">The actual current instant, in UTC (<c>DateTime.UtcNow</c>).</param>
    public static DateTime ForIris(DateTime invoiceDate, DateTime utcNow)
    {
        // An Unspecified kind is taken as already UTC, and only Local is converted.
        var utc = utcNow.Kind == DateTimeKind.Local
            ? utcNow.ToUniversalTime()
            : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);

        var utcDate = utc.Date;
        var irisDate = TimeZoneInfo.ConvertTimeFromUtc(utc, Pakistan).Date;
        // From 19:00 to 23:59 UTC, Pakistan is already on the next day. At 20:00 UTC on the 10th,
        // today is the 10th, so an invoice dated the 11th is sent as the 10th.
        var today = utcDate < irisDate ? utcDate : irisDate;

        // The time of day is dropped. Dates on or before today pass through unchanged.
        var requested = invoiceDate.Date;
        return requested > today ? today : requested;
    }

    /// <inheritdoc cref="ForIris(DateTime, DateTime)"/>
    public static string Format(DateTime invoiceDate, DateTime utcNow) =>
        ForIris(invoiceDate, utcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
