/*
 * Turns one customs goods declaration (GD) into rupee costs and journal postings. Check validates
 * the input, and Compute and ExtraPostings rely on what it enforces, such as a paid-from account
 * and charge accounts being present. Compute converts each line's foreign value to rupees and
 * spreads GD-level levies and charges over the lines. It classifies every levy by the treatment
 * its code maps to in the dictionary LevyTypesAsync builds. ExtraPostings and ToDtoAsync read the
 * resulting Result to build journal lines and a preview, and the preview also searches posted
 * vouchers for the same GD or CPR number paid from a cash or bank account.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// What a GD really cost once the clearance's duties, taxes and other charges are
/// loaded onto it.
///
/// Duties carried on the stock and each charge's share go into the landed cost and
/// unit cost of the goods. Sales tax paid at import and income tax withheld are kept
/// apart and posted to their own accounts, to be claimed back. Levy amounts are taken
/// in rupees as entered from the GD, not re-derived.
/// </summary>
internal static class ImportGdCosting
{
    /// <summary>Validation, order to order; null when the GD is complete.</summary>
    public static string Check(
        ImportGdInput gd,
        IReadOnlyDictionary<string, ImportLevyType> levyTypes)
    {
        // Checks run in a fixed order and return only the first failure, so an input with several
        // problems reports them one at a time.
        if (string.IsNullOrWhiteSpace(gd.GdNumber)) return "Enter the GD number.";

        if (gd.ExchangeRate <= 0) return "Enter the exchange rate on the GD (24. Exchange rate).";

        if (gd.Lines.Count == 0) return "Add at least one item from the GD.";

        if (gd.Lines.Any(l => l.ProductId == Guid.Empty)) return "Choose the item on every line.";

        if (gd.Lines.Any(l => l.Quantity <= 0)) return "Each item's quantity must be more than zero.";

        if (gd.Lines.Any(l => l.DeclaredUnitPriceForeign < 0 || l.DeclaredForeign < 0))
            return "A declared price can't be negative.";

        if (gd.Lines.Any(l => l.AssessedRupees < 0 || l.AssessedUnitPriceForeign < 0))
            return "An assessed value can't be negative.";

        // Line-level and GD-level levies are validated together; a null GdLevies counts as none.
        var levies = gd.Lines.SelectMany(l => l.Levies)
            .Concat(gd.GdLevies ?? Array.Empty<ImportGdLevyInput>()).ToList();

        if (levies.Any(l => l.Amount < 0)) return "A duty or tax can't be negative.";

        // Codes go through Code before the lookup, so " ab " matches a key stored as "AB".
        var unknown = levies.FirstOrDefault(l => !levyTypes.ContainsKey(Code(l.Code)));
        if (unknown is not null)
            return $"\"{unknown.Code}\" isn't a duty or tax LORNELOR knows: add it in Company Settings › Import Purchase (GD) first.";

        // A paid-from account is required only when some positive levy is not of Declared
        // treatment, because only those are credited to it in ExtraPostings; the indexer cannot
        // throw here since unknown codes were rejected above.
        if (levies.Any(l => l.Amount > 0 && levyTypes[Code(l.Code)].Treatment != ImportLevyTreatment.Declared)
            && string.IsNullOrWhiteSpace(gd.DutiesPaidFromAccountCode))
            return "Choose where the duties and taxes on the GD were paid from: the bank or cash, the advance a payment voucher put them in, or a payable if not paid yet.";

        // A zero-amount charge may lack a description or account, since Compute and ExtraPostings
        // skip charges that are not positive.
        var charges = gd.Charges ?? [];
        if (charges.Any(c => c.Amount < 0 || (c.Amount > 0 && string.IsNullOrWhiteSpace(c.Description))))
            return "Enter each charge with what it is and its amount.";
        if (charges.Any(c => c.Amount > 0 && string.IsNullOrWhiteSpace(c.CreditAccountCode)))
            return "Choose the account each charge is paid from or owed in.";

        return null;
    }

    /// <summary>A levy code the books know it by: case and surrounding spaces aside.</summary>
    public static string Code(string code) => code.Trim().ToUpperInvariant();

    /// <summary>What the clearance's charges stand at, in rupees, beside one another.</summary>
    public static Result Compute(
        ImportGdInput gd, IReadOnlyDictionary<string, ImportLevyType> levyTypes)
    {
        var warnings = new List<string>();

        // Each line's foreign total is the entered one if given, otherwise quantity times unit
        // price rounded to 4 places; it is then converted at the rate and rounded to 2. For
        // example, 3 × 12.3456 = 37.0368, and × 280.5 = 10388.8224, kept as 10388.82.
        var declaredRupees = gd.Lines.Select(l =>
                l.DeclaredForeign ?? Math.Round(l.Quantity * l.DeclaredUnitPriceForeign, 4))
            .Select(f => Math.Round(f * gd.ExchangeRate, 2)).ToList();

        var declaredForeign = gd.Lines.Select(l => l.DeclaredForeign
            ?? Math.Round(l.Quantity * l.DeclaredUnitPriceForeign, 4)).ToList();

        // The assessed value falls back in order: entered rupees, then assessed unit price ×
        // quantity × rate rounded to 2, then the line's declared rupees. A line with neither
        // assessed figure is therefore assessed at its declared value.
        var assessed = gd.Lines.Select((l, i) =>
                l.AssessedRupees ?? (l.AssessedUnitPriceForeign is { } u
                    ? Math.Round(l.Quantity * u * gd.ExchangeRate, 2) : declaredRupees[i]))
            .ToList();

        var gdLevies = gd.GdLevies ?? Array.Empty<ImportGdLevyInput>();

        // Sums the amounts whose code maps to the given treatment. A code missing from levyTypes
        // counts as Declared through TreatmentOf, so it never enters duties, tax claims or the
        // amount paid to customs.
        decimal Treatment(IEnumerable<ImportGdLevyInput> levies, ImportLevyTreatment treatment) =>
            levies.Where(l => TreatmentOf(l) == treatment).Sum(l => l.Amount);

        // Levies entered for the whole GD are split over the lines with assessed values as the
        // basis, one split per treatment, and added to each line's own levies below.
        var gdStock = PurchaseCosts.Spread(assessed, Treatment(gdLevies, ImportLevyTreatment.Stock));
        var gdInput = PurchaseCosts.Spread(assessed, Treatment(gdLevies, ImportLevyTreatment.PaidAtImport));
        var gdAdvance = PurchaseCosts.Spread(assessed, Treatment(gdLevies, ImportLevyTreatment.Withheld));

        // Each charge is put on the lines the way the importer chose to spread it:
        // by declared value, by weight, or by quantity.
        var chargeShares = new decimal[gd.Lines.Count];
        foreach (var charge in (gd.Charges ?? Array.Empty<ImportGdChargeInput>()).Where(c => c.Amount > 0))
        {
            // Weight falls back to quantity line by line when a weight is missing or not positive,
            // so the basis can mix kilograms and counts. Any other spread value uses declared
            // rupees.
            var basis = charge.Spread switch
            {
                ImportChargeSpread.Quantity => gd.Lines.Select(l => l.Quantity).ToList(),
                ImportChargeSpread.Weight => gd.Lines.Select(l => l.WeightKg is > 0
                    ? l.WeightKg.Value : l.Quantity).ToList(),
                _ => declaredRupees,
            };

            // The warning is skipped for a single line, since the whole charge lands on it
            // whatever the basis.
            if (charge.Spread == ImportChargeSpread.Weight && gd.Lines.Count > 1 &&
                gd.Lines.Any(l => l.WeightKg is not > 0))
                warnings.Add(
                    $"\"{charge.Description}\" is spread by weight, but not every line has a weight: those lines use their quantity.");

            // Shares from every charge accumulate per line in chargeShares, index-aligned with
            // gd.Lines.
            var share = PurchaseCosts.Spread(basis, charge.Amount);
            for (var i = 0; i < share.Count; i++) chargeShares[i] += share[i];
        }

        // Each line adds its own levies of a treatment to its share of the GD-level split. Only
        // OwnDuties and ChargesShare feed the landed cost; the two tax figures are carried for
        // reclaiming.
        var lines = gd.Lines.Select((l, i) => new Line(
            Input: l,
            DeclaredForeign: declaredForeign[i],
            DeclaredRupees: declaredRupees[i],
            AssessedRupees: assessed[i],
            OwnDuties: Treatment(l.Levies, ImportLevyTreatment.Stock) + gdStock[i],
            ChargesShare: chargeShares[i],
            InputSalesTax: Treatment(l.Levies, ImportLevyTreatment.PaidAtImport) + gdInput[i],
            AdvanceIncomeTax: Treatment(l.Levies, ImportLevyTreatment.Withheld) + gdAdvance[i])).ToList();

        // The totals below are summed straight from every entered levy, not from the per-line
        // figures, so they are the entered amounts before any spreading.
        var allLevies = lines.SelectMany(l => l.Input.Levies).Concat(gdLevies).ToList();
        decimal Sum(ImportLevyTreatment t) =>
            allLevies.Where(l => TreatmentOf(l) == t).Sum(l => l.Amount);

        // This is only a warning, and the figures are still returned.
        if (lines.Any(l => l.AssessedRupees < l.DeclaredRupees))
            warnings.Add("An assessed value is below the declared value: check the figures against the GD.");

        // PaidToCustoms covers every non-Declared levy, meaning stock duties plus the two
        // reclaimable taxes. Declared levies appear in the input but are never counted as paid.
        return new Result(
            Lines: lines,
            StockDuties: Sum(ImportLevyTreatment.Stock),
            InputSalesTax: Sum(ImportLevyTreatment.PaidAtImport),
            AdvanceIncomeTax: Sum(ImportLevyTreatment.Withheld),
            ChargesTotal: (gd.Charges ?? Array.Empty<ImportGdChargeInput>())
                .Where(c => c.Amount > 0).Sum(c => c.Amount),
            PaidToCustoms: allLevies.Where(l => TreatmentOf(l) != ImportLevyTreatment.Declared)
                .Sum(l => l.Amount),
            Warnings: warnings);

        // This local function is declared after the return but is still callable above, as C#
        // allows for local functions.
        ImportLevyTreatment TreatmentOf(ImportGdLevyInput l) =>
            levyTypes.TryGetValue(Code(l.Code), out var type) ? type.Treatment : ImportLevyTreatment.Declared;
    }

    /// <summary>
    /// The postings beside the goods and the supplier: input sales tax and advance
    /// income tax to be claimed back, the duties and taxes paid to customs from the
    /// chosen account, and each charge against the account it is paid from or owed in.
    /// </summary>
    public static List<JournalLineRequest> ExtraPostings(ImportGdInput gd, Result costing)
    {
        // The CPR text is appended only to the customs-payment description; a null or empty
        // CprNumber adds nothing.
        var reference = $"GD {gd.GdNumber.Trim()}";
        var prefix = gd.CprNumber is { Length: > 0 } cpr ? $" (CPR {cpr.Trim()})" : "";
        var lines = new List<JournalLineRequest>();

        // The reclaimable taxes are debits to fixed account codes, each added only when positive,
        // so a GD with none of them yields no such line.
        if (costing.InputSalesTax > 0)
            lines.Add(new("1106001", costing.InputSalesTax, 0m,
                $"Sales tax paid at import — {reference}"));

        if (costing.AdvanceIncomeTax > 0)
            lines.Add(new("1106006", costing.AdvanceIncomeTax, 0m,
                $"Income tax u/s 148 paid at import — {reference}"));

        // A single credit for everything paid to customs goes to the chosen paid-from account.
        // Trim would throw on a null account, which Check rules out whenever such a levy is
        // positive.
        if (costing.PaidToCustoms > 0)
            lines.Add(new(gd.DutiesPaidFromAccountCode.Trim(), 0m, costing.PaidToCustoms,
                $"Duties and taxes paid to customs — {reference}{prefix}"));

        // Each positive charge is credited separately to its own account, matching the charges
        // Compute spread.
        foreach (var charge in (gd.Charges ?? Array.Empty<ImportGdChargeInput>()).Where(c => c.Amount > 0))
            lines.Add(new(charge.CreditAccountCode.Trim(), 0m, charge.Amount,
                $"{charge.Description.Trim()} — {reference}"));

        return lines;
    }

    /// <summary>The company's duty and tax codes, by the books' own code, case aside.</summary>
    public static async Task<Dictionary<string, ImportLevyType>> LevyTypesAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        var map = new Dictionary<string, ImportLevyType>(StringComparer.OrdinalIgnoreCase);
        // Types with blank codes are dropped, and for codes that collide after normalising, TryAdd
        // keeps the first in list order.
        foreach (var type in options.Import.LevyList().Where(t => !string.IsNullOrWhiteSpace(t.Code)))
            map.TryAdd(Code(type.Code), type);
        return map;
    }

    /// <summary>The costing with the item names attached, for the preview.</summary>
    public static async Task<ImportGdCostingDto> ToDtoAsync(
        IApplicationDbContext db, Guid companyId, ImportGdInput gd, Result costing,
        CancellationToken ct)
    {
        // Products are fetched once for all distinct ids; an id not found yields an empty code and
        // name rather than an error.
        var productIds = gd.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.Name }, ct);

        var lines = costing.Lines.Select((l, i) => new ImportGdCostLineDto(
            LineNumber: i + 1,
            ProductId: l.Input.ProductId,
            ProductCode: products.GetValueOrDefault(l.Input.ProductId)?.Code ?? "",
            ProductName: products.GetValueOrDefault(l.Input.ProductId)?.Name ?? "",
            Quantity: l.Input.Quantity,
            Unit: l.Input.Unit,
            DeclaredForeign: l.DeclaredForeign,
            DeclaredRupees: l.DeclaredRupees,
            AssessedRupees: l.AssessedRupees,
            OwnDuties: l.OwnDuties,
            ChargesShare: l.ChargesShare,
            LandedCost: l.LandedCost,
            UnitCost: l.UnitCost,
            InputSalesTax: l.InputSalesTax,
            AdvanceIncomeTax: l.AdvanceIncomeTax)).ToList();

        // Preview postings run in this order: goods debit, extra debits, supplier credit, extra
        // credits. Debits total landed cost plus the two taxes, and credits total declared rupees
        // plus paid-to-customs plus charges. They agree when every spread returns shares adding up
        // to the amount spread.
        var postings = new List<JournalLineRequest>
        {
            new("1104001", costing.LandedTotal, 0m, $"Goods on GD {gd.GdNumber.Trim()}"),
        };
        // ExtraPostings is called twice and each result is filtered by side; both calls build the
        // same list from the same inputs.
        postings.AddRange(ExtraPostings(gd, costing).Where(p => p.DebitAmount > 0));
        // The supplier is credited with declared rupees, not assessed value, and the description
        // shows the foreign total and rate.
        postings.Add(new("2101001", 0m, costing.DeclaredRupees,
            $"Supplier, {costing.DeclaredForeign:N2} {gd.Currency} at {gd.ExchangeRate:N4}"));
        postings.AddRange(ExtraPostings(gd, costing).Where(p => p.CreditAmount > 0));

        // Names are looked up only among this company's non-deleted accounts; a code with no match
        // gets an empty name.
        var codes = postings.Select(p => p.AccountCode).Distinct().ToList();
        var names = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && codes.Contains(a.Code))
            .ToDictionaryAsync(a => a.Code, a => a.Name, ct);

        var warnings = costing.Warnings.ToList();
        // The duplicate-payment check adds at most one warning.
        var paidTwice = await PaidTwiceAsync(db, companyId, gd, costing, ct);
        if (paidTwice is not null) warnings.Add(paidTwice);

        return new ImportGdCostingDto(
            Lines: lines,
            DeclaredForeign: costing.DeclaredForeign,
            DeclaredRupees: costing.DeclaredRupees,
            AssessedRupees: costing.AssessedRupees,
            StockDuties: costing.StockDuties,
            InputSalesTax: costing.InputSalesTax,
            AdvanceIncomeTax: costing.AdvanceIncomeTax,
            ChargesTotal: costing.ChargesTotal,
            PaidToCustoms: costing.PaidToCustoms,
            LandedTotal: costing.LandedTotal,
            Postings: postings.Select(p => new ImportGdPostingDto(
                p.AccountCode, names.GetValueOrDefault(p.AccountCode) ?? "",
                p.DebitAmount, p.CreditAmount, p.Description)).ToList(),
            Warnings: warnings);
    }

    /// <summary>
    /// A posted voucher already paid from a cash or bank account an amount naming this
    /// GD or its CPR, while the duties are again recorded as paid from a cash or bank
    /// account: recording them here would count them twice.
    /// </summary>
    private static async Task<string?> PaidTwiceAsync(
        IApplicationDbContext db, Guid companyId, ImportGdInput gd, Result costing,
        CancellationToken ct)
    {
        // There is nothing to warn about unless something is paid to customs from an account that
        // GetEligibleAsync lists.
        if (costing.PaidToCustoms <= 0) return null;
        var source = gd.DutiesPaidFromAccountCode?.Trim();
        if (string.IsNullOrEmpty(source)) return null;

        var cash = (await BankAccounts.GetEligibleAsync(db, companyId, ct))
            .Select(a => a.Code).ToList();
        if (!cash.Contains(source)) return null;

        // The CPR number is tried before the GD number. Keys shorter than 6 characters are
        // dropped, and keys are upper-cased to match the ToUpper comparisons in the query.
        var keys = new[] { gd.CprNumber?.Trim(), gd.GdNumber?.Trim() }
            .Where(k => k is { Length: >= 6 }).Select(k => k!.ToUpperInvariant()).ToList();
        foreach (var key in keys)
        {
            // Entries with a line whose description holds the number.
            var named = db.JournalEntryLines.AsNoTracking().Where(x => !x.IsDeleted
                    && x.Description != null && x.Description.ToUpper().Contains(key))
                .Select(x => x.JournalEntryId);

            // The named query is not run by itself; it is composed into this one. A match is a
            // posted, non-deleted entry of this company with a credit line to an eligible account,
            // not a trade document, whose line description, entry description or reference number
            // contains the key. Only the first match is taken.
            var existing = await db.JournalEntryLines.AsNoTracking()
                .Join(db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id,
                    (l, e) => new { l, e })
                .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted && x.e.IsPosted && !x.l.IsDeleted
                    && x.l.CreditAmount > 0 && cash.Contains(x.l.AccountCode)
                    && x.e.ReferenceType != DocumentReferenceType.TradeDocument
                    && (named.Contains(x.e.Id)
                        || x.e.Description.ToUpper().Contains(key)
                        || x.e.ReferenceNumber != null && x.e.ReferenceNumber.ToUpper().Contains(key)))
                .Select(x => new { Number = x.e.ReferenceNumber ?? x.e.EntryNumber, x.l.CreditAmount })
                .FirstOrDefaultAsync(ct);

            // The message shows the entry's reference number, or its entry number when it has
            // none.
            if (existing is not null)
                return $"{existing.Number} already paid {existing.CreditAmount:N2} from the " +
                       $"bank for {key}. If it paid these duties, choose in " +
                       "Paid from the account that voucher went to (e.g. Other Advances and " +
                       "Prepayments), not the bank, or they are counted twice.";
        }

        return null;
    }

    internal sealed record Line(
        ImportGdLineInput Input,
        decimal DeclaredForeign,
        decimal DeclaredRupees,
        decimal AssessedRupees,
        decimal OwnDuties,
        decimal ChargesShare,
        decimal InputSalesTax,
        decimal AdvanceIncomeTax)
    {
        /// <summary>
        /// Extra is what the clearance adds to the goods: duties kept on stock plus the line's
        /// charge share.
        /// </summary>
        public decimal Extra => OwnDuties + ChargesShare;
        /// <summary>
        /// Landed cost builds on declared rupees, not assessed ones. For example, 10388.82 + 1500
        /// duties + 300 charges = 12188.82.
        /// </summary>
        public decimal LandedCost => DeclaredRupees + Extra;
        /// <summary>
        /// Unit cost is rounded to 4 places, so 12188.82 / 3 = 4062.94. A zero quantity gives 0
        /// instead of dividing.
        /// </summary>
        public decimal UnitCost => Input.Quantity > 0 ? Math.Round(LandedCost / Input.Quantity, 4) : 0m;
    }

    internal sealed record Result(
        IReadOnlyList<Line> Lines,
        decimal StockDuties,
        decimal InputSalesTax,
        decimal AdvanceIncomeTax,
        decimal ChargesTotal,
        decimal PaidToCustoms,
        IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// These totals are summed from the lines on every read, not stored.
        /// </summary>
        public decimal DeclaredForeign => Lines.Sum(l => l.DeclaredForeign);
        public decimal DeclaredRupees => Lines.Sum(l => l.DeclaredRupees);
        public decimal AssessedRupees => Lines.Sum(l => l.AssessedRupees);
        public decimal LandedTotal => Lines.Sum(l => l.LandedCost);
    }
}
