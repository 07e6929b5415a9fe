using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// The planner's own state, under the names its pieces read it by: the database, the company and
/// the choice for records already there come from the constructor; the groups a chart file adds
/// are kept while that file is planned.
/// </summary>
internal sealed partial class ImportPlanner
{
    private IApplicationDbContext _db => db;
    private Guid _companyId => companyId;
    private ExistingRecords _existing => existing;

    /// <summary>The groups a chart file declares, by name and by code: the row, name and parent.</summary>
    private Dictionary<string, (int Row, string Name, string Under)> fileGroups = new();

    /// <summary>How deep a group sits among the groups this file adds.</summary>
    private int GroupDepth(string under, int guard) => GroupDepth(fileGroups, under, guard);

    /// <summary>Whether a name holds the looked-for key; an empty key holds nowhere.</summary>
    private static bool ContainsKey(string text, string key) => key.Length > 0 && text.Contains(key, StringComparison.Ordinal);

    /// <summary>A category or brand the sheet names, as found in the lists.</summary>
    private sealed record NamedLink(Guid Id, string Name);

    /// <summary>What a product row of the sheet creates: its code and values, with the links found.</summary>
    private sealed partial class NewProductRow
    {
        /// <summary>The sheet row: its number and its cells.</summary>
        public (int Line, RowValues v) sheetRow;
        public string newCode = string.Empty;
        public string name = string.Empty;
        public NamedLink? category;
        public NamedLink? brand;
        public decimal? cost;
        public decimal? sale;
        public string? hsCode;
        public string? taxRate;
        public string? unit;
        public FbrScenarioOption saleType = null!;
        public decimal? qty;
        public Guid? whId;
        public decimal openingRate;
    }
}

internal static class ImportText
{
    /// <summary>Trims and folds every run of spaces, tabs or line breaks into one space.</summary>
    public static string WhitespaceNormalized(this string value) =>
        string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
