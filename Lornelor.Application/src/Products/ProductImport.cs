/*
 * Holds the CSV import command and its result, which counts created and updated products and lists
 * row issues, with formatting for a short status display.
 */
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Products;

public record ImportProductsCommand(string CsvContent) : IRequest<Result<ProductImportResult>>;

public sealed record ProductImportResult(int CreatedCount, int UpdatedCount, IReadOnlyList<ProductImportIssue> Issues)
{
    /// <summary>
    /// Any issue counts as an error, including rows that were only skipped.
    /// </summary>
    public bool HasErrors => Issues.Count > 0;

    /// <summary>Newline list of row issues (first N) for status bars.</summary>
    public string FormatIssues(int maxLines = 40)
    {
        if (Issues.Count == 0) return string.Empty;
        var lines = Issues.Take(maxLines).Select(i => i.Display).ToList();
        // With 45 issues and the default limit of 40, the text shows 40 lines and then "… and 5
        // more."
        if (Issues.Count > maxLines)
            lines.Add($"… and {Issues.Count - maxLines} more.");
        return string.Join("\n", lines);
    }
}

/// <summary>One import skip/error, tagged with its row number.</summary>
public sealed record ProductImportIssue(int RowNumber, string Code, string Error)
{
    /// <summary>
    /// A row number of zero or less shows only the error; otherwise the output reads like "Row 7
    /// (AB1): message", and the code is left out when blank.
    /// </summary>
    public string Display => RowNumber > 0
        ? $"Row {RowNumber}{(string.IsNullOrWhiteSpace(Code) ? "" : $" ({Code})")}: {Error}"
        : Error;
}
