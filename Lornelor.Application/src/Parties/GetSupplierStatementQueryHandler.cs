/*
 * Builds a supplier's account statement as one running ledger in the current tenant's company. It
 * first checks that the supplier exists and is not deleted. It then pulls every source that moves
 * the payable within the optional date range: openings, invoices, payments, returns, debit notes,
 * note vouchers, exchange adjustments, asset purchases, posted asset services and posted
 * landed-cost charges. Each source is mapped to the same tuple shape, and the results are merged
 * and sorted. A balance is accumulated line by line, and item summaries are attached by document
 * number when the company enables that feature.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

public sealed class GetSupplierStatementQueryHandler
    : IRequestHandler<GetSupplierStatementQuery, Result<IReadOnlyList<PartyStatementLineDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetSupplierStatementQueryHandler(IApplicationDbContext context) { _context = context; }

    public async Task<Result<IReadOnlyList<PartyStatementLineDto>>> Handle(
        GetSupplierStatementQuery request, CancellationToken cancellationToken)
    {
        // Without a company in the tenant scope, nothing is queried and the scope's
        // missing-company failure is returned.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<PartyStatementLineDto>>();

        // The lookup is filtered by company as well as id, so another company's supplier id yields
        // "Supplier not found." rather than leaking data.
        var supplier = await _context.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId &&
                s.CompanyId == companyId &&
                !s.IsDeleted, cancellationToken);
        if (supplier is null)
            return Result.Failure<IReadOnlyList<PartyStatementLineDto>>("Supplier not found.");

        // Only the date part of each bound is kept; a missing bound becomes DateTime.MinValue or
        // MaxValue, so a null From and To let every dated row through.
        var from = request.From?.Date ?? DateTime.MinValue;
        var to = request.To?.Date ?? DateTime.MaxValue;

        // The opening rows are signed — positive debit, negative credit — so a
        // sign-flip reads straight off the Debit/Credit columns.
        var openings = (await PartyOpenings.EntriesAsync(_context, companyId, PartyKind.Supplier, request.SupplierId, cancellationToken))
            .Where(o => o.Item1 >= from && o.Item1 <= to)
            .Select(o => (Date: o.Item1, Number: o.Item2, Type: "Opening balance",
                Debit: o.Item3 > 0 ? o.Item3 : 0m, Credit: o.Item3 < 0 ? -o.Item3 : 0m, Order: -1));

        // Invoices raise what is owed to the supplier, so their total is a statement credit;
        // cancelled and deleted invoices are left out.
        var raw = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.SupplierId == request.SupplierId &&
                !i.IsDeleted && i.Status != DocumentStatus.Cancelled &&
                i.InvoiceDate >= from && i.InvoiceDate <= to)
            .Select(i => new { i.InvoiceDate, i.DocumentNumber, i.TotalAmount })
            .ToListAsync(cancellationToken);
        var purchaseInvoices = raw.Select(i => (Date: i.InvoiceDate, Number: i.DocumentNumber,
            Type: "Purchase Invoice", Debit: 0m, Credit: i.TotalAmount, Order: 0));

        // Payments reduce the payable and appear as debits with Order 1, so on a shared date they
        // sort after that day's invoices.
        var allPayments = await _context.SupplierPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.SupplierId == request.SupplierId &&
                !p.IsDeleted && p.PaymentDate >= from && p.PaymentDate <= to)
            .Select(p => new { p.PaymentDate, p.DocumentNumber, p.Amount })
            .ToListAsync(cancellationToken);
        var payments = allPayments
            .Select(p => (Date: p.PaymentDate, Number: p.DocumentNumber, Type: "Payment",
                 Debit: p.Amount, Credit: 0m, Order: 1));

        // Returns are filtered like invoices, excluding cancelled and deleted ones, and post their
        // total as a debit.
        var cutReturns = await _context.SupplierReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && r.SupplierId == request.SupplierId &&
                !r.IsDeleted && r.Status != DocumentStatus.Cancelled &&
                r.ReturnDate >= from && r.ReturnDate <= to)
            .Select(r => new { r.ReturnDate, r.DocumentNumber, r.TotalAmount })
            .ToListAsync(cancellationToken);
        var purchaseReturns = cutReturns.Select(r => (Date: r.ReturnDate, Number: r.DocumentNumber,
            Type: "Purchase Return", Debit: r.TotalAmount, Credit: 0m, Order: 1));

        // Debit notes lower what the firm owes the supplier.
        var dueDebits = await _context.SupplierDebitNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && n.SupplierId == request.SupplierId &&
                !n.IsDeleted && n.DebitDate >= from && n.DebitDate <= to)
            .Select(n => new { n.DebitDate, n.DocumentNumber, n.Amount })
            .ToListAsync(cancellationToken);
        var debitNoteLines = dueDebits.Select(n => (Date: n.DebitDate, Number: n.DocumentNumber,
            Type: "Debit Note", Debit: n.Amount, Credit: 0m, Order: 1));

        // Note vouchers raised against this supplier.
        var noteLines = await PartyNoteVouchers.ForStatementAsync(
            _context, companyId, false, request.SupplierId, from, to, cancellationToken);
        // The helper's own type label and debit/credit split are kept; only the sort rank is fixed
        // at 1.
        var noteVouchers = noteLines.Select(n => (Date: n.Date, Number: n.Number,
            Type: n.Type, n.Debit, n.Credit, Order: 1));

        // Exchange differences on the supplier: a loss raises what the firm
        // owes (statement credit); a gain lowers it (debit).
        var adjustments = await _context.ExchangeAdjustments.AsNoTracking()
            .Where(a => a.CompanyId == companyId &&
                a.SupplierId == request.SupplierId &&
                !a.IsDeleted &&
                a.AdjustmentDate >= from && a.AdjustmentDate <= to)
            .Select(a => new { a.AdjustmentDate, a.DocumentNumber, a.Amount, a.Currency })
            .ToListAsync(cancellationToken);

        // Assets bought from this supplier are a payable; the purchase journal
        // entry number is shown where there is one.
        var fixedAssets = await _context.FixedAssets.AsNoTracking()
            .Where(a => a.CompanyId == companyId &&
                a.SupplierId == request.SupplierId &&
                !a.IsDeleted &&
                a.AcquisitionDate >= from && a.AcquisitionDate <= to)
            .Select(a => new
            {
                a.AcquisitionDate,
                a.Name,
                a.Cost,
                Entry = _context.JournalEntries
                    .Where(j => (Guid?)j.Id == a.PurchaseJournalEntryId)
                    .Select(j => j.EntryNumber)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // Asset services by this supplier count only once posted to the journal.
        var assetMaintenances = await _context.FixedAssetMaintenances.AsNoTracking()
            .Where(m => m.CompanyId == companyId &&
                m.SupplierId == request.SupplierId &&
                !m.IsDeleted &&
                m.JournalEntryId != null &&
                m.Date >= from && m.Date <= to)
            .Select(m => new
            {
                m.Date,
                m.Description,
                m.Cost,
                Entry = _context.JournalEntries
                    .Where(j => (Guid?)j.Id == m.JournalEntryId)
                    .Select(j => j.EntryNumber)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // Landed-cost charges owed to this supplier on posted landed costs;
        // each charge's payable amount is a credit.
        var costs = (await Lornelor.Application.Features.Inventory.LandedCharges.OwedToAsync(
                _context, companyId, request.SupplierId, false, cancellationToken))
            .Where(x => x.Item1.JournalEntryId != null &&
                x.Item1.Date >= from && x.Item1.Date <= to)
            .SelectMany(x => x.Item2.Select(c => (x.Item1.Date, Number: x.Item1.DocumentNumber, Type: $"Landed cost: {c.Description}{(c.BillNumber is null ? "" : $" (bill {c.BillNumber})")}",
                Debit: 0m, Credit: c.Payable, Order: 0)));

        // One chronological ledger; the balance runs through it.
        var combined = openings.Concat(purchaseInvoices)
            .Concat(payments).Concat(purchaseReturns)
            .Concat(debitNoteLines)
            .Concat(noteVouchers)
            .Concat(adjustments.Select(a => (Date: a.AdjustmentDate, Number: a.DocumentNumber,
                Type: a.Amount > 0 ? $"Exchange loss ({a.Currency})" : $"Exchange gain ({a.Currency})",
                Debit: a.Amount < 0 ? -a.Amount : 0m, Credit: a.Amount > 0 ? a.Amount : 0m, Order: 2)))
            .Concat(fixedAssets.Select(a => (Date: a.AcquisitionDate, Number: a.Entry ?? "",
                Type: $"Fixed asset: {a.Name}", Debit: 0m, Credit: a.Cost, Order: 0)))
            .Concat(assetMaintenances.Select(m => (Date: m.Date, Number: m.Entry ?? "",
                Type: $"Asset service: {m.Description}", Debit: 0m, Credit: m.Cost, Order: 0)))
            .Concat(costs);

        // The balance starts at zero and sums only the rows that survived the date filter, so
        // activity dated before From does not contribute to it.
        decimal balance = 0m;
        var lines = new List<PartyStatementLineDto>();
        // Rows sort by date, then by rank, then by document number. Within a day the rank order
        // is: openings (-1), amounts owed (0), reductions (1), exchange differences (2).
        foreach (var e in combined.OrderBy(x => x.Date).ThenBy(x => x.Order).ThenBy(x => x.Number))
        {
            // A positive balance is what the firm owes the supplier. For example, an opening row
            // of 200 debit, then an invoice of 1000 credit, then a payment of 400 debit gives
            // balances of -200, 800 and 400.
            balance += e.Credit - e.Debit;
            lines.Add(new PartyStatementLineDto(e.Date, e.Number, e.Type, e.Debit, e.Credit, balance, null));
        }

        // Item details are loaded only when the company's LedgerItems feature is on; otherwise an
        // empty dictionary means no line gets items.
        var items = (await CompanyOptions.LoadAsync(_context, companyId, cancellationToken)).Features.LedgerItems
            ? await PartyItems.ByNumberAsync(_context, companyId, false, request.SupplierId, cancellationToken)
            : new Dictionary<string, string>();
        // Each line whose document number has an entry gets a copy carrying those items through
        // the record's with-expression; all other lines are returned unchanged with Items null.
        // Lines for fixed assets or services without a journal entry use an empty string as their
        // number.
        return Result.Success<IReadOnlyList<PartyStatementLineDto>>(lines
            .Select(l => items.TryGetValue(l.DocumentNumber, out var found) ? l with { Items = found } : l)
            .ToList());
    }
}
