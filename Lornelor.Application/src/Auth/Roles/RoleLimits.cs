using System.Text.Json;
using System.Text.Json.Serialization;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>
/// What a custom role is limited to: which customers and suppliers it may use, which reports it may
/// open and how far back, whether purchase costs are hidden, and the window of dates its entries may
/// carry. Stored on the role as JSON (<see cref="ShopRole.LimitsJson"/>); <see cref="None"/> limits
/// nothing.
/// </summary>
public sealed record RoleLimits
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>No limits at all: every party, every report, every date.</summary>
    public static RoleLimits None { get; } = new();

    /// <summary>The reports that read the company's own books, line by line or in total.</summary>
    public static IReadOnlyList<string> CompanyBooks { get; } = ReportSwitches.All
        .Where(r => r.Group is "Books" or "Financial statements")
        .Select(r => r.Code)
        .ToList();

    /// <summary>The customers this role may use.</summary>
    public PartyLimit Customers { get; init; } = new();

    /// <summary>The suppliers this role may use.</summary>
    public PartyLimit Suppliers { get; init; } = new();

    /// <summary>The report codes (<see cref="ReportSwitches.ForRoles"/>) this role may open; null = every report.</summary>
    public List<string>? Reports { get; init; }

    /// <summary>Purchase and wholesale prices are hidden from this role.</summary>
    public bool HideCosts { get; init; }

    /// <summary>How far back the role's reports may reach.</summary>
    public ReportPeriodLimit Period { get; init; } = ReportPeriodLimit.All;

    /// <summary>How many days before today an entry may be dated; null = no limit.</summary>
    public int? EntryDaysBack { get; init; }

    /// <summary>How many days after today an entry may be dated; null = no limit.</summary>
    public int? EntryDaysAhead { get; init; }

    /// <summary>The role's books are narrowed to some customers or suppliers.</summary>
    [JsonIgnore]
    public bool LimitsParties => Customers.Access != PartyAccess.All || Suppliers.Access != PartyAccess.All;

    /// <summary>Whether the role may open the report with this code (case ignored).</summary>
    public bool AllowsReport(string key) =>
        Reports is null || Reports.Contains(key, StringComparer.OrdinalIgnoreCase);

    /// <summary>The refusal for a report this role may not open, else null.</summary>
    public string? Refuses(string key, string title) =>
        AllowsReport(key) ? null : $"Your role can't open {title}.";

    /// <summary>
    /// The "From" date a report may use: unchanged for a role that reads every period; otherwise never
    /// before the start of the financial year that holds <paramref name="today"/> (a blank date
    /// becomes that start).
    /// </summary>
    public DateTime? ClampFrom(DateTime? from, DateTime today, int yearStartMonth)
    {
        if (Period == ReportPeriodLimit.All) return from;
        var month = yearStartMonth is >= 1 and <= 12 ? yearStartMonth : 7;
        var start = new DateTime(today.Month >= month ? today.Year : today.Year - 1, month, 1);
        return from is { } f && f.Date > start ? f.Date : start;
    }

    /// <summary>The refusal for an entry dated outside this role's window, else null.</summary>
    public string? RefusesEntryDate(DateTime date, DateTime now)
    {
        var day = date.Date;
        var today = now.Date;
        if (EntryDaysBack is { } back && day < today.AddDays(-Math.Max(0, back)))
            return $"Your role can't enter anything dated before {today.AddDays(-Math.Max(0, back)):dd MMM yyyy}. Change the date, or ask an Administrator.";
        if (EntryDaysAhead is { } ahead && day > today.AddDays(Math.Max(0, ahead)))
            return $"Your role can't enter anything dated after {today.AddDays(Math.Max(0, ahead)):dd MMM yyyy}. Change the date, or ask an Administrator.";
        return null;
    }

    /// <summary>The limits stored as text; blank or unreadable text limits nothing.</summary>
    public static RoleLimits FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return None;
        try
        {
            var read = JsonSerializer.Deserialize<RoleLimits>(json, Json);
            // A party list written as null limits nobody.
            return read is null ? None : read with { Customers = read.Customers ?? new(), Suppliers = read.Suppliers ?? new() };
        }
        catch (JsonException) { return None; }
    }

    /// <summary>The limits as stored text, in one fixed shape so two equal limits give equal text.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>The operator's role limits for the request in hand (null = not limited).</summary>
public static class RoleLimitsAccessor
{
    private static readonly AsyncLocal<RoleLimits?> Current = new();

    public static RoleLimits? Limits => Current.Value;

    /// <summary>Holds these limits until the handle is disposed, then puts the previous ones back.</summary>
    public static IDisposable Push(RoleLimits? limits)
    {
        var previous = Current.Value;
        Current.Value = limits;
        return new Pop(() => Current.Value = previous);
    }

    internal sealed class Pop(Action restore) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            restore();
        }
    }
}

/// <summary>The business's plan for the request in hand (null = not known).</summary>
public static class ShopPlanAccessor
{
    private static readonly AsyncLocal<string?> Current = new();

    public static string? Plan => Current.Value;

    /// <summary>Holds this plan until the handle is disposed, then puts the previous one back.</summary>
    public static IDisposable Push(string? plan)
    {
        var previous = Current.Value;
        Current.Value = plan;
        return new RoleLimitsAccessor.Pop(() => Current.Value = previous);
    }
}
