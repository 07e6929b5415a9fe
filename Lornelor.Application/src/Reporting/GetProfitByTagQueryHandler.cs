/*
 * Builds a profit report per tag for the current company by folding sales invoices, customer
 * returns, credit notes, stock ledger cost, and the journals behind tagged bills and vouchers into
 * one mutable Totals bucket per tag. Sales invoices are loaded first because their id-to-tag map
 * decides which returns and credit notes count at all. The stock cost those reversals gave back is
 * subtracted from Cost. Expenses come from the journal lines of tagged documents, queried in
 * chunks of 2000 ids. Totals are rounded to two places and the rows are ordered by Profit, highest
 * first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// What came in against what it cost, by tag.
///
/// Sales are taken net of discount. Returns and credit notes count against
/// the tag of the invoice they reverse, and the stock cost they give back
/// comes off the tag's cost. Charges are the delivery and extra charges on
/// the invoices. Expenses are the income and expense lines of the journals
/// behind tagged purchase invoices and vouchers.
/// </summary>
public sealed class GetProfitByTagQueryHandler : IRequestHandler<GetProfitByTagQuery, Result<IReadOnlyList<TagProfitRowDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetProfitByTagQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<TagProfitRowDto>>> Handle(GetProfitByTagQuery request, CancellationToken ct)
    {
        // Every query below filters on this company id, so without it the handler stops before
        // reading anything.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<TagProfitRowDto>>();

        // The report shows costs, so it is gated.
        if (ReportGate.Refuses("ProfitByTag", "Profit by Tag") is { } gate)
            return Result.Failure<IReadOnlyList<TagProfitRowDto>>(gate);

        // The start date comes from ReportGate.FromAsync rather than straight from the request.
        // Both bounds are cut to their date part so that InPeriod compares whole days.
        var from = (await ReportGate.FromAsync(_db, companyId, request.FromDate, ct))?.Date;
        var to = request.ToDate?.Date;

        // Tag keys ignore case, so "North" and "north" add into the same bucket.
        var byTag = new Dictionary<string, Totals>(StringComparer.OrdinalIgnoreCase);

        // ── The sales we dealt in, net of any discount.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted &&
                        i.Tag != null && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => new
            {
                i.Id,
                i.Tag,
                i.InvoiceDate,
                i.SubTotal,
                i.DiscountAmount,
                i.CostOfGoodsSold,
                i.DeliveryCharges,
                i.ExtraChargesTotal,
            })
            .ToListAsync(ct);

        // The period is applied in memory because the full list is still needed for tagOfInvoice.
        // For example, SubTotal 1000 with discount 50 adds 950 to Sales, and delivery 20 plus
        // extra charges 5 adds 25 to Charges.
        foreach (var i in invoices.Where(i => InPeriod(i.InvoiceDate, from, to)))
        {
            var t = Bucket(byTag, i.Tag!);
            t.Sales += i.SubTotal - i.DiscountAmount;
            // The cost of what was sold, as recorded on the invoice.
            t.Cost += i.CostOfGoodsSold;
            t.Charges += i.DeliveryCharges + i.ExtraChargesTotal;
        }

        // Which tag an invoice carries, for the returns and notes that do
        // not carry one of their own. A return or a note belongs to what it
        // reverses.
        var tagOfInvoice = invoices.ToDictionary(i => i.Id, i => i.Tag!);

        // The map is built from every tagged invoice, not only those in the period, so a return in
        // the period against an older invoice still counts. With no tagged invoices, nothing could
        // match, so both queries are skipped.
        if (tagOfInvoice.Count > 0)
        {
            // Returns against tagged invoices, at their goods value.
            var returns = (await _db.CustomerReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId && !r.IsDeleted &&
                            r.SalesInvoiceId != null && r.Status != DocumentStatus.Draft && r.Status != DocumentStatus.Cancelled)
                .Select(r => new
                {
                    r.Id,
                    Invoice = r.SalesInvoiceId!.Value,
                    r.ReturnDate,
                    Goods = r.TotalAmount - r.TaxAmount - r.RoundOffAmount,
                })
                .ToListAsync(ct))
                .Where(r => InPeriod(r.ReturnDate, from, to) && tagOfInvoice.ContainsKey(r.Invoice))
                .ToList();

            // Unlike returns, credit notes are not filtered by status.
            var credits = (await _db.CustomerCreditNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId && !n.IsDeleted && n.SalesInvoiceId != null)
                .Select(n => new
                {
                    n.Id,
                    Invoice = n.SalesInvoiceId!.Value,
                    n.CreditDate,
                    n.SubTotal,
                })
                .ToListAsync(ct))
                .Where(n => InPeriod(n.CreditDate, from, to) && tagOfInvoice.ContainsKey(n.Invoice))
                .ToList();

            // The cost each return or note gave back, from the stock ledger.
            var costBack = await CostBackAsync(
                companyId,
                returns.Select(r => r.Id).Concat(credits.Select(n => n.Id)).ToList(), ct);

            // Goods leaves out tax and round-off: a total of 118 with tax 18 adds 100 to Returns.
            // A return with no stock ledger entries takes 0 off Cost.
            foreach (var r in returns)
            {
                var t = Bucket(byTag, tagOfInvoice[r.Invoice]);
                t.Returns += r.Goods;
                t.Cost -= costBack.GetValueOrDefault(r.Id);
            }

            foreach (var n in credits)
            {
                var t = Bucket(byTag, tagOfInvoice[n.Invoice]);
                t.Returns += n.SubTotal;
                t.Cost -= costBack.GetValueOrDefault(n.Id);
            }
        }

        // ── The expenses: the journals behind tagged purchase invoices and
        // tagged vouchers, each counted once under its own tag.
        var bills = await _db.PurchaseInvoices.AsNoTracking()
            .Where(b => b.CompanyId == companyId && !b.IsDeleted && b.Tag != null && b.JournalEntryId != null &&
                        b.Status != DocumentStatus.Draft && b.Status != DocumentStatus.Cancelled)
            .Select(b => new { b.Tag, Date = b.InvoiceDate, Entry = b.JournalEntryId!.Value })
            .ToListAsync(ct);

        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsDeleted && !v.IsCancelled && v.Tag != null && v.JournalEntryId != null)
            .Select(v => new { v.Tag, Date = v.VoucherDate, Entry = v.JournalEntryId!.Value })
            .ToListAsync(ct);

        // The period filter runs before grouping. A journal entry behind several documents is
        // counted once, under the tag of the first one, and bills come before vouchers.
        var tagOfEntry = bills.Concat(vouchers)
            .Where(x => InPeriod(x.Date, from, to))
            .GroupBy(x => x.Entry)
            .ToDictionary(g => g.Key, g => g.First().Tag!);

        // Chunking keeps the id list passed to Contains at no more than 2000 per query.
        foreach (var chunk in tagOfEntry.Keys.Chunk(2000))
        {
            var ids = chunk.ToList();
            // Net is debit minus credit, so expense debits raise Expenses and income credits lower
            // it. For example, a 300 expense debit plus a 50 income credit gives 250.
            var expenses = await (from l in _db.JournalEntryLines.AsNoTracking()
                                  join a in _db.ChartOfAccounts.AsNoTracking() on l.AccountId equals a.Id
                                  where !l.IsDeleted && ids.Contains(l.JournalEntryId) &&
                                        (a.AccountType == AccountType.Income || a.AccountType == AccountType.OtherIncome ||
                                         a.AccountType == AccountType.Expense || a.AccountType == AccountType.OtherExpense)
                                  group l by l.JournalEntryId into g
                                  select new { Entry = g.Key, Net = g.Sum(x => x.DebitAmount - x.CreditAmount) })
                .ToListAsync(ct);

            // Every entry returned comes from this chunk's keys, so the indexer lookup always
            // finds a tag.
            foreach (var e in expenses)
                Bucket(byTag, tagOfEntry[e.Entry]).Expenses += e.Net;
        }

        // Rounding happens only here, after all additions, so no rounding error builds up across
        // documents.
        IReadOnlyList<TagProfitRowDto> rows = byTag.Values
            .Select(t => new TagProfitRowDto(
                t.Name,
                Math.Round(t.Sales, 2),
                Math.Round(t.Returns, 2),
                Math.Round(t.Cost, 2),
                Math.Round(t.Charges, 2),
                Math.Round(t.Expenses, 2)))
            .OrderByDescending(r => r.Profit)
            .ThenBy(r => r.Tag)
            .ToList();

        return Result.Success(rows);
    }

    /// <summary>
    /// Creates the bucket the first time a tag is seen. Its Name keeps that first spelling,
    /// whatever case later documents use.
    /// </summary>
    private static Totals Bucket(Dictionary<string, Totals> byTag, string tag)
    {
        if (!byTag.TryGetValue(tag, out var totals))
            byTag[tag] = totals = new Totals { Name = tag };
        return totals;
    }

    /// <summary>
    /// Both bounds are inclusive and compare only the date part, so a time late on the last day is
    /// still in the period. A null bound leaves that side open.
    /// </summary>
    private static bool InPeriod(DateTime date, DateTime? from, DateTime? to)
    {
        if (from.HasValue && !(date.Date >= from.Value))
            return false;
        if (to.HasValue)
            return date.Date <= to.Value;
        return true;
    }

    /// <summary>
    /// A class rather than a struct, so the reference Bucket returns can be updated in place.
    /// </summary>
    private sealed class Totals
    {
        public string Name = "";
        public decimal Sales;
        public decimal Returns;
        public decimal Cost;
        public decimal Charges;
        public decimal Expenses;
    }

    /// <summary>
    /// Sums Quantity times UnitCost for each document from its return or credit-note stock ledger
    /// entries; 3 units at 20 give 60. Documents with no entries are left out of the result, and an
    /// empty list returns an empty dictionary.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> CostBackAsync(Guid companyId, List<Guid> documents, CancellationToken ct)
    {
        var costBack = new Dictionary<Guid, decimal>();
        foreach (var chunk in documents.Chunk(2000))
        {
            var ids = chunk.ToList();
            var found = await _db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.CompanyId == companyId && e.ReferenceId != null &&
                    ids.Contains(e.ReferenceId!.Value) &&
                    (e.ReferenceType == DocumentReferenceType.CustomerReturn || e.ReferenceType == DocumentReferenceType.CustomerCreditNote))
                .GroupBy(e => e.ReferenceId!.Value)
                .Select(g => new { Id = g.Key, Cost = g.Sum(e => e.Quantity * e.UnitCost) })
                .ToListAsync(ct);

            foreach (var f in found)
                costBack[f.Id] = f.Cost;
        }
        return costBack;
    }
}
