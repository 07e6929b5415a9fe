/*
 * Generic type-ahead matching over any catalog, where the caller supplies selectors for the name
 * and, optionally, the code and barcode. Suggest builds a ranked list of partial matches, and
 * MatchComplete picks a single exact match. MatchOnEnter tries the exact match first and falls
 * back to the suggestion list the caller already holds. All comparisons ignore case, and the query
 * is trimmed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lornelor.Application.Features.Sales;

/// <summary>Matches product/service catalog rows for invoice line typing (name, SKU/code, barcode).</summary>
public static class InvoiceLineCatalogMatcher
{
    /// <summary>
    /// This is the default for Suggest's take parameter.
    /// </summary>
    public const int MaxSuggestions = 8;

    public static IReadOnlyList<T> Suggest<T>(
        IEnumerable<T> catalog,
        string? query,
        Func<T, string> nameSelector,
        Func<T, string?>? codeSelector = null,
        Func<T, string?>? barcodeSelector = null,
        int take = MaxSuggestions)
    {
        // A null or whitespace-only query becomes empty, which returns no suggestions.
        var q = query?.Trim() ?? string.Empty;
        if (q.Length == 0 || catalog is null)
            return Array.Empty<T>();

        var prefixName = new List<T>();
        var containsName = new List<T>();
        var codeOrBarcode = new List<T>();

        // Each item goes into at most one bucket, tested in order: name prefix, name substring,
        // code substring, barcode substring. With the query "ca", "Cable" is a prefix match,
        // "Local" is a substring match, and "Pen" with code "CA-1" lands in the code bucket. A
        // null selector skips its test.
        foreach (var item in catalog)
        {
            // A null name is treated as empty, so it fails both name tests and the item can only
            // match by code or barcode.
            var name = nameSelector(item) ?? string.Empty;
            if (name.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            {
                prefixName.Add(item);
                continue;
            }
            if (name.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                containsName.Add(item);
                continue;
            }

            var code = codeSelector?.Invoke(item);
            if (!string.IsNullOrWhiteSpace(code) && code.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                codeOrBarcode.Add(item);
                continue;
            }

            var barcode = barcodeSelector?.Invoke(item);
            if (!string.IsNullOrWhiteSpace(barcode) && barcode.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                codeOrBarcode.Add(item);
            }
        }

        // Bucket order gives the ranking, and catalog order is kept within each bucket. Distinct
        // removes items that are equal under default equality, and the cap is applied after it.
        return prefixName
            .Concat(containsName)
            .Concat(codeOrBarcode)
            .Distinct()
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Resolves a unique exact match on name, then code, then barcode.
    /// Returns null when no field has exactly one match.
    /// </summary>
    public static T? MatchComplete<T>(
        IEnumerable<T> catalog,
        string? query,
        Func<T, string> nameSelector,
        Func<T, string?>? codeSelector = null,
        Func<T, string?>? barcodeSelector = null)
        where T : class
    {
        var q = query?.Trim() ?? string.Empty;
        if (q.Length == 0 || catalog is null)
            return null;

        // Take(2) is enough to tell one match from several. If two items share the name, this step
        // fails and the search falls through to code. For example, two products named "Pen" with
        // the query "Pen" give no name result. The catalog can be enumerated up to three times.
        var exactName = catalog.Where(i => string.Equals(nameSelector(i), q, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        if (exactName.Count == 1)
            return exactName[0];

        if (codeSelector is not null)
        {
            var exactCode = catalog.Where(i =>
                    string.Equals(codeSelector(i), q, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();
            if (exactCode.Count == 1)
                return exactCode[0];
        }

        if (barcodeSelector is not null)
        {
            var exactBarcode = catalog.Where(i =>
                    string.Equals(barcodeSelector(i), q, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();
            if (exactBarcode.Count == 1)
                return exactBarcode[0];
        }

        return null;
    }

    /// <summary>Enter key: complete match, else only visible suggestion.</summary>
    public static T? MatchOnEnter<T>(
        IEnumerable<T> catalog,
        IReadOnlyList<T> suggestions,
        string? query,
        Func<T, string> nameSelector,
        Func<T, string?>? codeSelector = null,
        Func<T, string?>? barcodeSelector = null)
        where T : class
    {
        var complete = MatchComplete(catalog, query, nameSelector, codeSelector, barcodeSelector);
        if (complete is not null)
            return complete;

        // The suggestions are used as given and are not recomputed from the query, so the caller
        // must pass the list currently shown.
        return suggestions.Count == 1 ? suggestions[0] : null;
    }
}
