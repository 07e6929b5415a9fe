using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The entry point: checks the company and the role, reads the chart and the posted ledger once,
/// and hands them to the builder of the report asked for.
/// </summary>
public sealed partial class GetFinancialReportQueryHandler
{
    private readonly StockLookups _lookups = new();

    public async Task<Result<ReportTable>> Handle(GetFinancialReportQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ReportTable>();
        if (Refused(request) is { } refused)
            return Result.Failure<ReportTable>(refused);
        if (request.From is { } start && start.Date > request.To.Date)
            return Result.Failure<ReportTable>("The 'from' date is after the 'to' date.");

        var options = request.Options ?? new ReportOptions();
        _options = options;
        await LoadChartAsync(companyId, ct);

        if (IsAuditReport(request.Kind))
            return await AuditReportAsync(request, companyId, request.From?.Date, request.To.Date, ct);

        // A comparison against an explicit earlier period, or one of the compare modes.
        if (request.Compare is not null)
            return await CompareAsync(request, options, companyId, ct);
        if (options.Compare != CompareMode.None && CompareModes.Supports(request.Kind))
            return await CompareAsync(options, request, companyId, ct);

        var result = await Dispatch(request, options, companyId, ct);
        return result.IsSuccess && options.PercentOfTotal
               && request.Kind is FinancialReportKind.ProfitAndLoss or FinancialReportKind.BalanceSheet
            ? Result.Success(WithPercent(result.Value))
            : result;
    }

    /// <summary>The company's chart, by id and by parent.</summary>
    private async Task LoadChartAsync(Guid companyId, CancellationToken ct)
    {
        _accounts = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToListAsync(ct);
        _byId = _accounts.ToDictionary(a => a.Id);
        _children = _accounts.Where(a => a.ParentAccountId is not null)
            .ToLookup(a => a.ParentAccountId!.Value);
    }

    /// <summary>Builds one plain report of the kind asked for.</summary>
    private async Task<Result<ReportTable>> Dispatch(
        GetFinancialReportQuery request, ReportOptions options, Guid companyId, CancellationToken ct)
    {
        _options = options;
        if (_accounts.Count == 0) await LoadChartAsync(companyId, ct);

        var from = request.From?.Date;
        var to = request.To.Date;

        switch (request.Kind)
        {
            case FinancialReportKind.Entry:
                return request.EntryId is { } entryId
                    ? await EntryAsync(companyId, entryId, ct)
                    : Result.Failure<ReportTable>("Choose an entry.");
            case FinancialReportKind.PriceList:
                return await BuildPriceListAsync(companyId, to, ct);
            case FinancialReportKind.InventorySummary or FinancialReportKind.InventoryMethodReview:
                return await InventoryReportAsync(request, companyId, from, to, ct);
            case FinancialReportKind.StockSummary or FinancialReportKind.StockLedger:
                return await StockReportAsync(companyId, request, from ?? await YearStartAsync(companyId, to, ct), to, ct);
            case FinancialReportKind.StatementBalanceSheet or FinancialReportKind.StatementProfitAndLoss
                or FinancialReportKind.CostOfSalesStatement or FinancialReportKind.FixedAssetSchedule:
                return await AuditReportAsync(request, companyId, from, to, ct);
        }

        var postings = await PostingsAsync(companyId, to, options.CostCentreId, ct);
        _closedUntil = postings.Where(p => IsClosing(p.Type)).Select(p => (DateTime?)p.Date).Max();

        string? stockNote = null;
        if (TakesEnteredStock(request.Kind) && await AddEnteredStockAsync(postings, companyId, from, to, ct) is { } entered)
        {
            stockNote = entered;
            postings = Flagged(postings);
        }

        Result<ReportTable> table;
        switch (request.Kind)
        {
            case FinancialReportKind.TrialBalance:
                table = Result.Success(options.TrialBalanceMode == TrialBalanceMode.Activity
                    ? ActivityTrialBalance(postings, from, to)
                    : TrialBalance(postings, to));
                break;
            case FinancialReportKind.ProfitAndLoss:
            {
                // A year's closing entry empties the income and expense accounts into capital, so
                // it is no part of the year's result.
                var trading = postings.Where(p => !IsClosing(p.Type)).ToList();
                if (options.CashBasis)
                {
                    // On a cash basis an invoice's income and expense count as it is paid.
                    var invoiced = trading.Where(p => p.InProfitAndLoss
                        && p.RefType is DocumentReferenceType.SalesInvoice or DocumentReferenceType.PurchaseInvoice).ToList();
                    trading = await ApplyPaymentSettlementsAsync(trading.Except(invoiced).ToList(), companyId, from, to, ct);
                }
                table = Result.Success(ProfitAndLoss(trading, from, to));
                break;
            }
            case FinancialReportKind.BalanceSheet:
                table = Result.Success(BalanceSheet(postings, to, await PartySidesAsync(companyId, postings, ct)));
                break;
            case FinancialReportKind.CashFlow:
                table = Result.Success(await CashFlowAsync(postings, companyId, from, to, ct));
                break;
            case FinancialReportKind.AccountSummary:
                table = Result.Success(AccountSummary(postings, from, to));
                break;
            case FinancialReportKind.DayBook:
                table = Result.Success(await DayBookAsync(postings, companyId, from, to, ct));
                break;
            case FinancialReportKind.CashBook or FinancialReportKind.BankBook:
                table = Result.Success(await BookAsync(postings, companyId, from, to,
                    request.Kind == FinancialReportKind.BankBook, ct));
                break;
            case FinancialReportKind.Ledger:
            {
                if (request.AccountId is not { } accountId || !_byId.TryGetValue(accountId, out var account))
                    return Result.Failure<ReportTable>("Choose an account.");
                table = Result.Success(await LedgerAsync(postings, companyId, account, from, to, ct));
                break;
            }
            case FinancialReportKind.TaxSummary:
                table = Result.Success(TaxSummary(postings, from, to));
                break;
            case FinancialReportKind.PartyStatement:
            {
                if (request.PartyId is not { } partyId)
                    return Result.Failure<ReportTable>("Choose a customer or supplier.");
                var kind = request.PartyKind ?? PartyKind.Customer;
                var documents = await PartyDocumentsAsync(companyId, kind, partyId, ct);
                // Only this party's lines: the statement runs its balance over them.
                var mine = postings.Where(p => p.RefId is { } id && documents.Contains(id)).ToList();
                table = await PartyStatementAsync(partyId, companyId, from, to, kind, mine, documents, ct);
                break;
            }
            case FinancialReportKind.GroupSummary:
            {
                if (request.AccountId is not { } groupId || !_byId.TryGetValue(groupId, out var group))
                    return Result.Failure<ReportTable>("Choose a group.");
                table = Result.Success(group.Code is "1103001" or "2101001"
                    ? await BuildPartyControlReportAsync(companyId, group, from, to, request.Side, postings, ct)
                    : GroupSummary(postings, group, from, to));
                break;
            }
            case FinancialReportKind.EquityStatement:
                table = Result.Success(EquityStatement(postings, from, to));
                break;
            case FinancialReportKind.Ratios:
                table = Result.Success(Ratios(postings, from, to));
                break;
            case FinancialReportKind.FundsFlow:
                table = Result.Success(FundsFlow(postings, from, to));
                break;
            default:
                return Result.Failure<ReportTable>($"The {request.Kind} report isn't available.");
        }

        // The note on entered closing stock goes after the report's own note.
        if (table.IsSuccess && stockNote is not null)
            table = Result.Success(table.Value with
            {
                Note = string.IsNullOrWhiteSpace(table.Value.Note) ? stockNote : table.Value.Note + " " + stockNote
            });
        return table;
    }

    /// <summary>Every posted line up to the date, with its entry's header, oldest first.</summary>
    private async Task<List<Posting>> PostingsAsync(Guid companyId, DateTime to, Guid? costCentreId, CancellationToken ct)
    {
        var end = to.Date.AddDays(1);
        var query =
            from l in _context.JournalEntryLines.AsNoTracking()
            join e in _context.JournalEntries.AsNoTracking() on l.JournalEntryId equals e.Id
            where e.CompanyId == companyId && !e.IsDeleted && !l.IsDeleted && e.EntryDate < end
            select new { l, e };
        if (costCentreId is { } centre)
            query = query.Where(x => x.l.CostCentreId == centre);

        var rows = await query
            .OrderBy(x => x.e.EntryDate).ThenBy(x => x.e.EntryNumber)
            .Select(x => new Posting(x.e.Id, x.e.EntryNumber, x.e.EntryDate, x.e.EntryType, x.e.Description,
                x.e.ReferenceType, x.e.ReferenceId, x.e.ReferenceNumber!, x.l.AccountId, x.l.AccountCode,
                x.l.AccountName, x.l.DebitAmount, x.l.CreditAmount, x.l.Description!, x.l.CostCentreId))
            .ToListAsync(ct);

        return Flagged(rows.Select(p => p with { Date = p.Date.Date }));
    }

    /// <summary>The lines with their income-or-expense flag set from the chart.</summary>
    private List<Posting> Flagged(IEnumerable<Posting> postings)
    {
        var profitAndLoss = _accounts.Where(a => IsProfitAndLoss(a.AccountType)).Select(a => a.Id).ToHashSet();
        return postings.Select(p => p with { InProfitAndLoss = profitAndLoss.Contains(p.AccountId) }).ToList();
    }

    /// <summary>
    /// How a movement reads in a comparison: a cost or expense that fell is an improvement, so its
    /// change is turned round; headings have no change.
    /// </summary>
    private decimal? CostImpact(ReportRow row)
    {
        if (row.Style is ReportRowStyle.Heading or ReportRowStyle.Header) return null;
        var isCost = row.AccountId is { } id && _byId.TryGetValue(id, out var account)
            ? ChartRules.ClassOf(account.AccountType) == AccountType.Expense
            : row.Label.Contains("expense", StringComparison.OrdinalIgnoreCase)
              || row.Label.Contains("cost", StringComparison.OrdinalIgnoreCase);
        return isCost ? -1m : 1m;
    }

    /// <summary>The names a year's closing entry is posted under.</summary>
    private static readonly HashSet<JournalEntryType> ClosingTypes =
        [JournalEntryType.Closing, JournalEntryType.YearClosing, JournalEntryType.YearEnd, JournalEntryType.EndOfYear];

    private static bool IsClosing(JournalEntryType type) => ClosingTypes.Contains(type);

    private async Task<DateTime> YearStartAsync(Guid companyId, DateTime to, CancellationToken ct)
    {
        var start = (await AccountingPeriod.CurrentAsync(_context, companyId, to, ct)).Item1;
        return start > to ? new DateTime(to.Year, 1, 1) : start;
    }

    /// <summary>
    /// For the receivable and payable control accounts, what the parties come to on each side:
    /// customers in credit and suppliers in debit are shown apart from the control balance.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, (decimal Debit, decimal Credit)>> PartySidesAsync(
        Guid companyId, List<Posting> postings, CancellationToken ct)
    {
        var sides = new Dictionary<Guid, (decimal Debit, decimal Credit)>();
        foreach (var code in new[] { "1103001", "2101001" })
        {
            var control = _accounts.FirstOrDefault(a => a.Code == code);
            if (control is null) continue;
            var ledgers = await BuildPartyLedgersAsync(companyId, control, postings, ct);
            decimal debit = 0, credit = 0;
            // The unlinked row has no party, so it stays with the control balance.
            foreach (var ledger in ledgers.Where(l => l.PartyId is not null))
            {
                var balance = ledger.Lines.Sum(p => p.Debit - p.Credit);
                if (balance > 0) debit += balance;
                else credit -= balance;
            }
            sides[control.Id] = (debit, credit);
        }
        return sides;
    }

    /// <summary>
    /// The previous period's figures set beside the current ones: the current columns, the prior
    /// columns, and rows that only the prior period has placed where they stood.
    /// </summary>
    private static ReportTable MergeComparison(ReportTable current, ReportTable prior)
    {
        var width = current.Columns.Count;
        var priorWidth = prior.Columns.Count;
        var priorByKey = prior.Rows.GroupBy(Key).ToDictionary(g => g.Key, g => g.First());

        IReadOnlyList<decimal?> Joined(IReadOnlyList<decimal?> now, IReadOnlyList<decimal?> before) =>
            [.. Enumerable.Range(0, width).Select(now.ElementAtOrDefault),
             .. Enumerable.Range(0, priorWidth).Select(before.ElementAtOrDefault)];

        var rows = new List<ReportRow>();
        var seen = new HashSet<string>();
        foreach (var row in current.Rows)
        {
            var key = Key(row);
            seen.Add(key);
            rows.Add(row with { Values = Joined(row.Values, priorByKey.TryGetValue(key, out var p) ? p.Values : []) });
        }
        // A row only the prior period has goes after the row it followed there.
        string? previous = null;
        foreach (var row in prior.Rows)
        {
            var key = Key(row);
            if (seen.Add(key))
            {
                var at = previous is null ? 0 : rows.FindIndex(r => Key(r) == previous) + 1;
                rows.Insert(Math.Clamp(at, 0, rows.Count), row with { Values = Joined([], row.Values) });
            }
            previous = key;
        }

        var columns = current.Columns.Concat(prior.Columns.Select(c => $"{c} ({prior.Period})")).ToList();
        return current with
        {
            Period = $"{current.Period} compared with {prior.Period}",
            Columns = columns,
            Rows = rows,
            DrCrColumns = current.DrCrColumns is { } drCr
                ? [.. drCr, .. (prior.DrCrColumns ?? []).Select(i => i + width)]
                : null,
        };
    }

    /// <summary>Adds an account and every account under it.</summary>
    private void Collect(ChartOfAccount account, HashSet<Guid> ids)
    {
        if (!ids.Add(account.Id)) return;
        foreach (var child in Kids(account)) Collect(child, ids);
    }

    /// <summary>An account's balance over its whole subtree, debit positive.</summary>
    private decimal Natural(ChartOfAccount account, IReadOnlyDictionary<Guid, decimal> nets) => Total(account, nets);

    private decimal Total(IEnumerable<ChartOfAccount> accounts, IReadOnlyDictionary<Guid, decimal> nets) =>
        accounts.Sum(a => Total(a, nets));

    /// <summary>
    /// The debit side of the nets: one account's net when it is a debit, or with no account the
    /// sum of every debit net.
    /// </summary>
    private static decimal Debit(IReadOnlyDictionary<Guid, decimal> nets, Guid? accountId = null) =>
        accountId is { } id
            ? Math.Max(0m, nets.GetValueOrDefault(id))
            : nets.Values.Where(n => n > 0).Sum();

    /// <summary>The credit side of the nets, as a positive figure.</summary>
    private static decimal Credit(IReadOnlyDictionary<Guid, decimal> nets, Guid? accountId = null) =>
        accountId is { } id
            ? Math.Max(0m, -nets.GetValueOrDefault(id))
            : -nets.Values.Where(n => n < 0).Sum();

    /// <summary>
    /// Puts a line for the parties on the other side of a control account (advances) right after
    /// the account it belongs under, and counts it into that side's total.
    /// </summary>
    private void Ledger(ChartOfAccount under, ChartOfAccount control, decimal amount, string label,
        PartyBalanceSide side, ref decimal access)
    {
        access += amount;
        _rowsAfter[under.Id] = (amount, (level, value) => new ReportRow(
            control.Code, label, level, ReportRowStyle.Normal, [value], control.Id,
            OpensReport: FinancialReportKind.GroupSummary, Side: side));
    }

    /// <summary>
    /// What a cost account shows on the cost of sales statement: its own net for the period, except
    /// for the accounts the stock figures already carry (opening, purchases, returns, stock sold and
    /// closing stock).
    /// </summary>
    private IEnumerable<(string label, decimal amount)> GetDisplayLines(ChartOfAccount account, IReadOnlyDictionary<Guid, decimal> nets)
    {
        if (account.IsGroup || StockFlowCodes.Contains(account.Code)) yield break;
        if (nets.GetValueOrDefault(account.Id) is var net and not 0)
            yield return (account.Name, net);
    }

    private static readonly HashSet<string> StockFlowCodes =
        ["5101001", "5101002", "5101003", "5101005", "5101007", "5101098"];

    /// <summary>Whether a party's lines belong on the side asked for: with no side, any party with lines.</summary>
    private static bool IsRelevant(IEnumerable<Posting> lines, PartyBalanceSide? side)
    {
        var list = lines as IReadOnlyCollection<Posting> ?? lines.ToList();
        if (list.Count == 0) return false;
        var balance = list.Sum(p => p.Debit - p.Credit);
        return side switch
        {
            PartyBalanceSide.Debit => balance > 0,
            PartyBalanceSide.Credit => balance < 0,
            _ => true,
        };
    }

    /// <summary>Opening, debits and credits in the period, and closing, of a set of lines.</summary>
    private static (decimal Opening, decimal Debit, decimal Credit, decimal Closing) PartyMovement(
        IEnumerable<Posting> lines, DateTime? from, DateTime to)
    {
        var list = lines.Where(p => p.Date <= to).ToList();
        var opening = list.Where(p => AtStart(p, from, to)).Sum(p => p.Debit - p.Credit);
        var moved = list.Where(p => Moved(p, from, to)).ToList();
        var debit = moved.Sum(p => p.Debit);
        var credit = moved.Sum(p => p.Credit);
        return (opening, debit, credit, opening + debit - credit);
    }

    /// <summary>Whether a stock column holds a figure rather than text.</summary>
    private static bool IsNumberColumn(StockColumn column) => column is StockColumn.SalePrice or StockColumn.ReorderLevel;

    /// <summary>An opening-stock movement, which counts as the opening quantity, not as movement.</summary>
    private static bool IsOpening(Movement m) => m.Type is StockTransactionType.Opening or StockTransactionType.OpeningAdjustment;

    /// <summary>The stock summary over the items and their movements.</summary>
    private async Task<ReportTable> StockSummaryAsync(Guid companyId, List<StockItem> items, List<Movement> entries,
        DateTime from, DateTime to, CancellationToken ct)
    {
        var o = _options;
        await _lookups.LoadAsync(_context, companyId, ct);
        var columns = (o.StockColumns ?? []).Distinct().ToList();
        var textColumns = columns.Where(c => !IsNumberColumn(c)).ToList();
        var numberColumns = columns.Where(IsNumberColumn).ToList();
        // Opening is what stood before the period; movements after it are the period's.
        var moves = entries.Where(m => m.Date <= to)
            .Select(m => m.Date < from && !IsOpening(m) ? m with { Type = StockTransactionType.Opening } : m)
            .ToList();
        var rows = StockReportRows(items, moves, [.. textColumns, .. numberColumns], o);

        var showQty = o.Bool(Ro.ShowQty);
        var headings = new List<string>();
        if (showQty) headings.AddRange(["Opening", "In", "Sold", "Other out", "Closing"]);
        if (showQty && o.Bool(Ro.ShowValue)) headings.AddRange(["Rate", "Value"]);
        if (!showQty) headings.AddRange(["Opening value", "In (value)", "Out (value)", "Closing value"]);
        headings.AddRange(numberColumns.Select(c => c.ToString()));

        var filters = await FilterTextAsync(_lookups.Categories, _lookups.Brands, _lookups.Suppliers, ct);
        return new ReportTable(FinancialReportKind.StockSummary, "Stock Summary" + filters, Between(from, to),
            headings, rows, $"{rows.Count} items.", true, RightAlign: true)
        {
            TextColumns = textColumns.Select(c => c.ToString()).ToList(),
        };
    }

    private sealed partial record Movement
    {
        /// <summary>A stock ledger row in the order the ledger query reads it.</summary>
        public Movement(Guid productId, DateTime date, DateTime createdOn, DocumentReferenceType refType, Guid? refId,
            string refNumber, decimal quantity, StockTransactionType type, Guid warehouseId, string warehouse,
            string? notes, decimal unitCost)
            : this(productId, warehouse, type, quantity, date, createdOn, refType, refId, refNumber, notes ?? "",
                warehouseId, unitCost)
        {
        }
    }

    /// <summary>Names of the categories, brands and suppliers the stock report shows and filters by.</summary>
    private sealed class StockLookups
    {
        public Dictionary<Guid, string> Categories { get; private set; } = [];
        public Dictionary<Guid, string> Brands { get; private set; } = [];
        public Dictionary<Guid, string> Suppliers { get; private set; } = [];

        public async Task LoadAsync(Common.Interfaces.IApplicationDbContext db, Guid companyId, CancellationToken ct)
        {
            Categories = await db.Categories.AsNoTracking().Where(c => c.CompanyId == companyId)
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
            Brands = await db.Brands.AsNoTracking().Where(b => b.CompanyId == companyId)
                .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
            Suppliers = await db.Suppliers.AsNoTracking().Where(s => s.CompanyId == companyId)
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        }

        /// <summary>
        /// The names of one kind, keyed by id; narrowed to the chosen one when the report is
        /// filtered to it.
        /// </summary>
        public Dictionary<Guid, string> ForOption<T>(Guid? chosen)
        {
            var names = typeof(T) == typeof(Category) ? Categories
                : typeof(T) == typeof(Brand) ? Brands
                : typeof(T) == typeof(Supplier) ? Suppliers
                : [];
            return chosen is { } id && id != Guid.Empty
                ? names.Where(n => n.Key == id).ToDictionary(n => n.Key, n => n.Value)
                : names;
        }
    }
}
