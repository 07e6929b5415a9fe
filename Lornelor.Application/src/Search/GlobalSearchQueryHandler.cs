/*
 * Helpers for the global search handler: one turns the search text into a positive money amount,
 * one matches text case-insensitively, one joins labels with dots, and one compares amounts
 * allowing for rounding.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Search;

public sealed partial class GlobalSearchQueryHandler : IRequestHandler<GlobalSearchQuery, Result<IReadOnlyList<SearchHitDto>>>
{
    private readonly IApplicationDbContext _db;
    public GlobalSearchQueryHandler(IApplicationDbContext db) => _db = db;

    /// Parses the search text as a money amount — "12500", "12,500.00", "Rs 12500".
    /// Null for anything that is not a positive number.
    public static decimal? AmountIn(string text)
    {
        // "Rs." is removed before "Rs" so that no stray dot is left behind; "Rs. 12,500" becomes
        // "12500".
        var digits = text.Replace("Rs.", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("Rs", "", StringComparison.OrdinalIgnoreCase)
                         .Replace(",", "").Trim();
        // Anything but digits and dots fails here, so "-5" and "12 500" give null, and "0" fails
        // the positive check.
        return digits.Length > 0 && digits.All(c => char.IsDigit(c) || c == '.')
            && decimal.TryParse(digits, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
            ? n : null;
    }

    /// <summary>
    /// A null value counts as no match.
    /// </summary>
    private static bool Contains(string? value, string text)
        => value?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Blank parts are dropped so that no separators double up.
    /// </summary>
    private static string Join(params string?[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// The difference must be under 0.005, so 12500.004 matches 12500.
    /// </summary>
    internal static bool SameAmount(decimal a, decimal b) => Math.Abs(a - b) < 0.005m;
}
