/*
 * Writes trial-balance lines to CSV, reads CSV rows already split into cells back into lines, and
 * merges per-company lines into consolidated rows keyed by account code. Read produces the
 * per-company lists that Combine aligns with elimination amounts into one row per code.
 */
using System.Globalization;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed record ConsolidationLine(
    string Code, string Name, AccountType Type, decimal Debit, decimal Credit)
{
    /// <summary>
    /// Positive means a debit balance, e.g. Debit 100 and Credit 30 give 70.
    /// </summary>
    public decimal Net => Debit - Credit;
}

public sealed record ConsolidatedRow(
    string Code,
    string Name,
    AccountType Type,
    IReadOnlyList<decimal> ByCompany,
    decimal Elimination)
{
    /// <summary>
    /// For example, ByCompany [70, -20] with Elimination -50 gives 0.
    /// </summary>
    public decimal Total => ByCompany.Sum() + Elimination;
}

public static class Consolidation
{
    public static string ToCsv(IEnumerable<TrialBalanceLineDto> lines) =>
        "Code,Name,Type,Debit,Credit\n" + string.Join("\n", lines.Select(l =>
            $"{Csv(l.AccountCode)},{Csv(l.AccountName)},{l.Type}," +
            $"{l.Debit.ToString(CultureInfo.InvariantCulture)}," +
            $"{l.Credit.ToString(CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// A value holding a comma or quote is wrapped in quotes with inner quotes doubled, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string s) =>
        s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    public static List<ConsolidationLine> Read(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var list = new List<ConsolidationLine>();
        // The first row is the header and is skipped.
        foreach (var r in rows.Skip(1))
        {
            // Rows with fewer than five cells, a blank code, or a type that does not match
            // AccountType (ignoring case) are dropped.
            if (r.Count < 5 || string.IsNullOrWhiteSpace(r[0])) continue;
            if (!Enum.TryParse<AccountType>(r[2], true, out var t)) continue;
            // A failed parse leaves the amount at 0 rather than dropping the row.
            decimal.TryParse(r[3], NumberStyles.Number, CultureInfo.InvariantCulture, out var d);
            decimal.TryParse(r[4], NumberStyles.Number, CultureInfo.InvariantCulture, out var c);
            list.Add(new ConsolidationLine(r[0].Trim(), (r[1] ?? "").Trim(), t, d, c));
        }
        return list;
    }

    public static List<ConsolidatedRow> Combine(
        IReadOnlyList<IReadOnlyList<ConsolidationLine>> companies,
        IReadOnlyDictionary<string, decimal> eliminations)
    {
        // Every code from any company or from the eliminations appears, once, in sorted order.
        var codes = companies.SelectMany(c => c.Select(l => l.Code))
            .Concat(eliminations.Keys).Distinct().OrderBy(c => c).ToList();

        return codes.Select(code =>
        {
            // Name and type come from the first company that has the code; codes seen only in
            // eliminations use the code as name and Asset as type.
            var first = companies.SelectMany(c => c).FirstOrDefault(l => l.Code == code);
            return new ConsolidatedRow(
                code,
                first?.Name ?? code,
                first?.Type ?? AccountType.Asset,
                companies.Select(c => c.Where(l => l.Code == code).Sum(l => l.Net)).ToList(),
                eliminations.GetValueOrDefault(code));
        }).Where(r => r.ByCompany.Any(v => v != 0) || r.Elimination != 0).ToList();
    }
}
