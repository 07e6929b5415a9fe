using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Reads an upload against the template's columns and reports what an import
/// would do: clean rows to add, rows to skip because they already exist, and
/// rows that would fail. Nothing is written here — the plan's work runs when
/// the import is committed.
/// </summary>
internal sealed partial class ImportPlanner(IApplicationDbContext db, Guid companyId,
    ImportKind kind, ExistingRecords existing, IBuyerTaxCheck? buyerTax = null,
    IFbrHsUnits? hsUnits = null)
{
    public async Task<ImportPlan> PlanAsync(ImportSheet sheet, CancellationToken ct)
    {
        var plan = new ImportPlan();
        var columns = ImportLayouts.Columns(kind);

        // Map each sheet column to a column key by its (normalized) header, so
        // an uploadee can reorder or drop columns — though not rename them.
        var map = new Dictionary<int, string>();
        // When two sheet columns map to the same key, the first one (leftmost) is kept and the
        // later one is ignored. Blank headings are skipped.
        for (var i = 0; i < sheet.Headers.Count; i++)
        {
            var heading = ImportLayouts.Normalize(sheet.Headers[i]);
            if (heading.Length == 0) continue;
            var match = columns.FirstOrDefault(c => c.AllHeadings.Any(h => ImportLayouts.Normalize(h) == heading));
            if (match is not null && !map.ContainsValue(match.Key)) map[i] = match.Key;
        }

        foreach (var missing in columns.Where(c => c.Required && !map.ContainsValue(c.Key)))
            plan.SheetProblems.Add($"The column \"{missing.Heading}\" is missing. Use the template's headings in the first row.");

        // If any required column is missing, the plan stops before any row is read, so a sheet
        // gets no row errors until its headings are fixed.
        if (plan.SheetProblems.Count > 0) return plan;

        // Blank rows are dropped, but every kept row keeps its sheet row number, so messages point
        // at the real row.
        var rows = sheet.Rows
            .Select(r => (r.RowNumber, Values: new RowValues(map.ToDictionary(m => m.Value, m => new RowCellReader { r = r }.CellText(m)))))
            .Where(r => !r.Values.IsEmpty)
            .ToList();

        if (rows.Count == 0)
        {
            plan.SheetProblems.Add("The sheet has headings but no rows to import.");
            return plan;
        }

        // Any kind not listed here returns an empty plan with no sheet problems.
        switch (kind)
        {
            case ImportKind.ChartOfAccounts: await BuildAsync(rows, plan, ct); break;
            case ImportKind.OpeningBalances: await PlanOpeningBalancesAsync(rows, plan, ct); break;
            case ImportKind.Customers: await BuildPartyPlan(plan, rows, customers: true, ct); break;
            case ImportKind.Suppliers: await BuildPartyPlan(plan, rows, customers: false, ct); break;
            case ImportKind.Products: await PlanAsync(rows, plan, ct); break;
            case ImportKind.SalesInvoices: await SalesInvoiceImport.PlanAsync(db, companyId, plan, rows, ct, buyerTax, hsUnits); break;
            case ImportKind.JournalVouchers: await VoucherImport.PlanJournalsAsync(db, companyId, plan, rows, ct); break;
            case ImportKind.CashVouchers: await VoucherImport.PlanCashVouchersAsync(db, companyId, plan, rows, ct); break;
            case ImportKind.PurchaseInvoices: await PurchaseBillImport.PlanAsync(db, companyId, plan, rows, ct); break;
            case ImportKind.Transfers: await TransferImport.PlanAsync(db, companyId, plan, rows, ct); break;
        }
        return plan;
    }

    private static PlannedRow Row(int number, string name, List<string> errors)
    {
        var r = new PlannedRow { RowNumber = number, Name = name };
        // The errors are joined with spaces into one message. A row with no errors keeps the
        // PlannedRow's default status.
        if (errors.Count > 0) { r.Status = ImportRowStatus.Error; r.Message = string.Join(" ", errors); }
        return r;
    }

    private static string Key(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant();

    // --- Amounts: "45,200.50 Dr" -----------------------------------------

    /// <returns>false when the cell isn't a number.</returns>
    /// <param name="debitSide"> true/false from a Dr/Cr suffix on the amount itself; null when there is none.</param>
    public static bool TryAmount(string? text, out decimal value, out bool? debitSide)
    {
        // An empty or blank cell is a valid amount: zero, with no side. The text must not be null.
        value = 0;
        debitSide = null;
        var s = text!.Trim();
        if (s.Length == 0) return true;

        var lower = s.ToLowerInvariant();
        if (lower.EndsWith("dr")) { debitSide = true; s = s[..^2]; }
        else if (lower.EndsWith("cr")) { debitSide = false; s = s[..^2]; }

        // "Rs." is stripped before "Rs" so no stray dot is left behind. Example: "Rs. 1,200 Dr"
        // loses its suffix, then becomes "1200".
        s = s.Replace("Rs.", "", StringComparison.OrdinalIgnoreCase).Replace("Rs", "", StringComparison.OrdinalIgnoreCase)
            .Replace("PKR", "", StringComparison.OrdinalIgnoreCase).Replace(",", "").Replace(" ", "").Trim();

        var negative = false;
        if (s.StartsWith('(') && s.EndsWith(')')) { negative = true; s = s[1..^1]; }
        // A bare "Dr" or "Cr" is rejected. A bare currency word such as "Rs" passes as zero.
        if (s.Length == 0) return debitSide is null; // "Dr" alone isn't an amount

        // Invariant culture, with commas and spaces already removed. Example: "45,200.50 Dr"
        // parses to 45200.50 with the debit side.
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
        if (negative) value = -value;
        return true;
    }

    /// <summary>
    /// A missing column returns null with no error. A Dr/Cr suffix is accepted, but its side is
    /// thrown away.
    /// </summary>
    private static decimal? Number(RowValues v, string key, string label, List<string> errors, bool allowNegative = false)
    {
        if (!v.Has(key)) return null;
        if (!TryAmount(v.Get(key), out var value, out _) || (!allowNegative && value < 0))
        { errors.Add($"{label} \"{v.Get(key)}\" is not a {(allowNegative ? "" : "positive ")}number."); return null; }
        return value;
    }

    private static (decimal Debit, decimal Credit)? Opening(RowValues v, bool debitNormal, List<string> errors,
        string amountKey = "opening", string? debitKey = null, string? creditKey = null)
    {
        // A statement exports Debit and Credit as two columns — a credit-normal
        // account (customer, supplier) sits in the Credit column with Debit
        // empty, and vice versa.
        if (debitKey is not null && (v.Has(debitKey) || v.Has(creditKey)))
        {
            var debit = Number(v, debitKey, "Debit", errors) ?? 0;
            var credit = Number(v, creditKey!, "Credit", errors) ?? 0;
            // The pair is still returned so the caller can go on, but the added error keeps the
            // row from importing.
            if (debit > 0 && credit > 0) errors.Add("Fill in Debit or Credit, not both.");
            return (debit, credit);
        }

        if (!v.Has(amountKey)) return null;
        if (!TryAmount(v.Get(amountKey), out var amount, out var side)) { errors.Add($"Opening balance \"{v.Get(amountKey)}\" is not a number."); return null; }

        // The side is decided in this order: the Dr/Cr column, then a Dr/Cr suffix on the amount,
        // then the account's normal side. Example: "500 Cr" with a Dr/Cr column of "Dr" gives a
        // debit of 500.
        var debitSide = side ?? debitNormal;
        if (v.Has("drcr"))
            switch (Key(v.Get("drcr")))
            {
                case "dr" or "debit" or "d": debitSide = true; break;
                case "cr" or "credit" or "c": debitSide = false; break;
                default: errors.Add($"Dr/Cr \"{v.Get("drcr")}\" should be Dr or Cr."); return null;
            }

        // Example: for a debit-normal row, "-300" becomes (0, 300), and "(300) Dr" also becomes a
        // 300 credit. A zero amount returns (0, 0).
        if (amount < 0) { debitSide = !debitSide; amount = -amount; } // a negative balance is the other side
        return debitSide ? (amount, 0) : (0, amount);
    }

    private static string? Fail(Lornelor.Application.Common.Result result) => result.IsFailure ? result.Error : null;

    // The Group column tells a group row from a ledger row.
    private static bool IsGroupCell(string text) => Key(text) is "group" or "g" or "yes" or "y" or "true" or "heading";
    private static bool IsAccountCell(string text) => Key(text) is "account" or "ledger" or "no" or "false" or "a" or "n" or "";

    private static string? Registration(string? text, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        // Hyphens and spaces are ignored for "Unregistered", so "Un-registered" and "un
        // registered" both match. Results are always one of the three standard names.
        if (Lornelor.Application.Features.Fbr.FbrBuyerRules.IsEndConsumer(value)) return "End Consumer";
        if (value.Replace("-", "").Replace(" ", "").Equals("unregistered", StringComparison.OrdinalIgnoreCase)) return "Unregistered";
        if (value.Equals("registered", StringComparison.OrdinalIgnoreCase)) return "Registered";
        errors.Add("Registration: write Registered, Unregistered or End Consumer (or leave it empty).");
        return null;
    }

    internal static string DefaultRegistration(string strn, string ntn) =>
        string.IsNullOrWhiteSpace(strn) && string.IsNullOrWhiteSpace(ntn)
            ? "Unregistered" : "Registered";

    /// <summary>
    /// The invoice's Sale type, as FBR files it. A sheet row can leave it blank
    /// and carry a Tax rate instead — but a named sale type has to come with a
    /// rate FBR allows for it. Returns the resolved scenario, or the one a blank
    /// sale type falls back to from its tax rate.
    /// </summary>
    internal static FbrScenarioOption SaleTypeFor(string? text, ref string? taxRate, List<string> errors)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            var option = FbrScenarios.Resolve(text);
            if (option is null)
            {
                errors.Add($"Sale type \"{text.Trim()}\" isn't one of FBR's: write its code, like SN001 (standard rate) or SN006 (exempt goods).");
                // A sale type that isn't recognised still returns the first scenario, so the
                // caller always has one. The error stops the row.
                return FbrScenarios.All[0];
            }
            var allowed = FbrTaxRates.ForSaleType(option.SaleType);
            // If the sale type allows only one rate, that rate fills in a blank Tax rate.
            if (taxRate is null && allowed.Count == 1) taxRate = allowed[0];
            else if (taxRate is not null && !allowed.Contains(taxRate, StringComparer.OrdinalIgnoreCase))
                errors.Add($"FBR doesn't allow {taxRate} for {option.ScenarioId} {option.SaleType} ({string.Join(", ", allowed.Take(8))}{(allowed.Count > 8 ? " …" : "")}).");
            return option;
        }

        // Rates are compared exactly as written. Any rate not matched here falls back to SN001.
        var chosen = taxRate switch
        {
            "18%" => "SN001",
            "Exempt" => "SN006",
            "0%" => "SN007",
            _ when FbrTaxRates.ForSaleType("Goods at Reduced Rate").Contains(taxRate!) => "SN005",
            _ => "SN001",
        };
        return Lornelor.Application.Features.Fbr.FbrScenarios.Find(chosen);
    }

    /// <summary>
    /// Positive is debit and negative is credit. Example: 1250 shows as "1,250.00 Dr" and -40 as
    /// "40.00 Cr".
    /// </summary>
    internal static string NetLabel(decimal net) => net == 0 ? "nil" : net > 0 ? $"{net:N2} Dr" : $"{-net:N2} Cr";
    internal static string BalanceLabel(decimal net) => net == 0 ? "nil" : net > 0 ? $"{net:N2} Dr" : $"{-net:N2} Cr";

    private sealed record PartyRecord(Guid Id, string Code, string Name, string Phone, string Email, string Address,
        string Ntn, string Province, string RegistrationType, string Strn, string Cnic, string City,
        decimal CreditLimit, bool IsActive);
}
