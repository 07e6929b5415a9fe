using System.Globalization;
using System.Text.Json.Serialization;
using Lornelor.Application.Features.Parties;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// One rendered row of a financial report — a header, an account, a schedule line or a total.
/// Every row carries one value per report column.
/// </summary>
public record ReportRow(
    string Code, string Label, int Level, ReportRowStyle Style, IReadOnlyList<decimal?> Values,
    Guid? AccountId = null,
    ReportSource? Source = null,
    PartyKind? PartyKind = null,
    Guid? PartyId = null,
    bool OpensLedger = false,
    Guid? ProductId = null,
    string? Detail = null,
    FinancialReportKind? OpensReport = null,
    PartyBalanceSide? Side = null,
    DateTime? OpensFrom = null,
    bool IsUnassigned = false,
    string? Unit = null)
{
    public IReadOnlyList<string>? Texts { get; init; }

    /// <summary>
    /// A row of a comparison: the figures of each period for the line the snapshot row stands
    /// for, keeping that row's code, indent and links. A total and a percentage of the base are
    /// added after the figures when given.
    /// </summary>
    public ReportRow(string Label, IReadOnlyList<decimal?> Values, ReportRowStyle Style, string? Unit,
        decimal? Total, decimal? PercentOf, ReportRow? Snapshot = null)
        : this(Snapshot?.Code!, Label, Snapshot?.Level ?? 0, Style,
            [.. Values, .. Total is { } t ? new decimal?[] { t } : [], .. PercentOf is { } p ? new decimal?[] { p } : []],
            Snapshot?.AccountId, Snapshot?.Source, Snapshot?.PartyKind, Snapshot?.PartyId,
            Snapshot?.OpensLedger ?? false, Snapshot?.ProductId, Snapshot?.Detail, Snapshot?.OpensReport,
            Snapshot?.Side, Snapshot?.OpensFrom, Snapshot?.IsUnassigned ?? false, Unit)
    {
        Texts = Snapshot?.Texts;
    }

    /// <summary>An item row: its name, its text cells and its figures.</summary>
    public static ReportRow WithTexts(string label, IReadOnlyList<string?> texts, IReadOnlyList<decimal?> values)
        => new(null!, label, 0, ReportRowStyle.Item, values) { Texts = texts.Select(t => t ?? "").ToList() };

    /// <summary>The row's first figure, or null when it has none.</summary>
    [JsonIgnore]
    public decimal? Value => Values.FirstOrDefault(v => v is not null);

    /// <summary>The figure in the given column, or null past the end of the row.</summary>
    public decimal? Column(int index) => index < 0 ? null : Values.ElementAtOrDefault(index);

    /// <summary>The row as it stands, for a derived row to keep its code, indent and links.</summary>
    [JsonIgnore]
    public ReportRow Snapshot => this;
}

public record ReportTable(FinancialReportKind Kind,
    string Title,
    string Period,
    IReadOnlyList<string> Columns,
    IReadOnlyList<ReportRow> Rows,
    string? Note = null,
    bool IsBalanced = true,
    IReadOnlyList<int>? DrCrColumns = null,
    ReportSource? Source = null,
    string? DetailHeading = null,
    bool Draft = false,
    bool Hierarchical = false,
    bool RightAlign = false,
    bool Crumbs = false,
    bool ShowControls = false,
    string? UnitHeader = null)
{
    public IReadOnlyList<string>? TextColumns { get; init; }

    /// <summary>What the first column heads, depending on how many rows open their code
    /// with a date.</summary>
    public string CodeHeading
    {
        get
        {
            int prefixed = 0, bare = 0;
            foreach (var row in Rows)
            {
                // Blank codes count toward neither tally, so an all-blank table heads "Code".
                if (string.IsNullOrWhiteSpace(row.Code)) continue;
                // Only the first space-separated token must match dd/MM/yy, so "03/04/25 INV-12"
                // counts as dated.
                var lead = row.Code.Trim().Split(' ', 2)[0];
                if (DateTime.TryParseExact(lead, "dd/MM/yy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    prefixed++;
                else
                    bare++;
            }
            // "Date / Ref" when every non-blank code is dated, or dated ones are at least four
            // times the undated. For example, 8 dated and 2 undated gives "Date / Ref", while 7
            // and 2 gives "Code / Date".
            return prefixed == 0 ? "Code"
                : bare != 0 && prefixed < bare * 4 ? "Code / Date" : "Date / Ref";
        }
    }
}
