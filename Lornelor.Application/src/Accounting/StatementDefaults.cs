using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The Balance Sheet and Profit &amp; Loss layouts a newly started book begins from.
///
/// Each leaf line names the chart accounts it collects by their codes, read as prefixes,
/// so the figures pick up any account placed under a listed group. Headings carry no codes.
///
/// Lines on the credit side carry a negative sign.
/// </summary>
public static class StatementDefaults
{
    /// <summary>
    /// A heading line. It has no key, codes or formula, so it adds nothing to any figure and no
    /// formula can refer to it.
    /// </summary>
    private static StatementLine H(string caption, int level = 1) => new()
    {
        Caption = caption,
        Level = level,
        Type = StatementLineType.Heading
    };

    // a leaf line: collects the balances of the accounts its codes name; a sign of -1
    // marks a credit-side line.
    private static StatementLine A(
        string key,
        string caption,
        string codes,
        int sign,
        string? note = null,
        bool profit = false)
        => new()
        {
            Key = key,
            Caption = caption,
            Level = 2,
            Type = StatementLineType.Accounts,
            Codes = codes,
            Sign = sign,
            NoteNo = note,
            IncludesProfit = profit
        };

    // a total line: sums the lines keyed in its formula.
    private static StatementLine S(string key, string caption, string formula, bool total = true)
        => new()
        {
            Key = key,
            Caption = caption,
            Level = 1,
            Type = StatementLineType.Sum,
            Formula = formula,
            IsTotal = total
        };

    /// <summary>
    /// Each call builds a new layout, so a book can change its copy without touching another
    /// book's. Assets carry +1, and equity and liabilities carry -1. Each sum names only keys of
    /// lines listed above it. Non-current and current liabilities share the one "liabilities" sum.
    /// Only the accumulated line is flagged to include profit.
    /// </summary>
    public static StatementLayout BalanceSheet() => new()
    {
        Name = "Balance Sheet",
        Kind = "BalanceSheet",
        Title = "Balance Sheet",
        Lines =
        [
            H("ASSETS"),
            H("NON-CURRENT ASSETS"),
            A("ppe", "Property, plant and equipment", "1201,1202", 1, note: "4"),
            A("intangibles", "Intangible assets", "1203", 1),
            A("investments", "Long-term investments", "1204", 1),
            A("deposits", "Long-term deposits", "1205", 1),
            S("noncurrent", "", "ppe+intangibles+investments+deposits"),
            H("CURRENT ASSETS"),
            A("debts", "Trade debts", "1103", 1),
            A("stock", "Stock in trade", "1104", 1),
            A("advances", "Deposits, advances and other receivables", "1105,1106", 1, note: "5"),
            A("shortinvest", "Short-term investments", "1107", 1),
            A("cash", "Cash and bank balances", "1101,1102", 1, note: "6"),
            S("current", "", "debts+stock+advances+shortinvest+cash"),
            S("total_assets", "TOTAL ASSETS", "noncurrent+current"),
            H("EQUITY AND LIABILITIES"),
            H("EQUITY"),
            A("capital", "Issued, subscribed and paid-up capital", "3101001", -1, note: "7"),
            A("reserves", "Reserves", "3101002", -1),
            A("accumulated", "Accumulated profit / (loss)", "3101003,3101004", -1, profit: true),
            A("openingdiff", "Difference in opening balances", "3101005", -1),
            S("equity", "", "capital+reserves+accumulated+openingdiff"),
            H("NON-CURRENT LIABILITIES"),
            A("longloans", "Long-term loans", "2201", -1, note: "8"),
            A("deferred", "Deferred liabilities", "2202", -1),
            H("CURRENT LIABILITIES"),
            A("payables", "Accrued liabilities and other payables", "2101,2105", -1, note: "9"),
            A("taxes", "Taxes payable", "2102,2103", -1),
            A("shortloans", "Short-term borrowings", "2104", -1),
            S("liabilities", "", "longloans+deferred+payables+taxes+shortloans"),
            S("total_equity_liabilities", "TOTAL EQUITY AND LIABILITIES", "equity+liabilities")
        ]
    };

    /// <summary>
    /// Every line carries -1, costs and tax included, so each sum simply adds its lines. For
    /// example, sales of 1000 and cost of sales of -600 after the sign give a gross profit of 400.
    /// Short codes such as "5" or "7" take in the whole group.
    /// </summary>
    public static StatementLayout ProfitAndLoss() => new()
    {
        Name = "Profit and Loss Account",
        Kind = "ProfitAndLoss",
        Title = "Profit and Loss Account",
        Lines =
        [
            A("sales", "Sales", "41", -1, note: "10"),
            A("cost", "Less: cost of sales", "5", -1, note: "11"),
            S("gross", "Gross profit", "sales+cost"),
            A("admin", "Administrative expenses", "6101,6103", -1, note: "12"),
            A("selling", "Selling and distribution expenses", "6102", -1),
            A("finance", "Finance costs", "6104", -1),
            A("other", "Other income", "42", -1),
            S("before", "Profit before taxation", "gross+admin+selling+finance+other"),
            A("tax", "Taxation", "7", -1, note: "13"),
            S("after", "Profit after taxation", "before+tax")
        ]
    };
}
