using System.Globalization;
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
    DateTime? OpensFrom = null)
{
    public IReadOnlyList<string>? Texts { get; init; }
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
    string? DetailHeading = null)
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
