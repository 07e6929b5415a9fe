/*
 * Builds a party-by-party report of one control account from postings the caller has already
 * loaded. It first reads the company's customers or suppliers and their documents into one map
 * from document or party id to owning party. It then keeps only postings on the control account
 * whose reference is in that map, and groups them by owner. Each group becomes a row ordered by
 * party name, with a row for documents without a party, an optional line for settled parties and a
 * total. IsRelevant and PartyMovement are applied to the same groups, so rows and total follow the
 * same side filter.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private async Task<ReportTable> BuildPartyControlReportAsync(
        Guid companyId, ChartOfAccount control, DateTime? from, DateTime to, PartyBalanceSide? side,
        List<Posting> postings, CancellationToken ct)
    {
        // Only this exact code takes the customer branch; any other control account is treated as
        // a supplier account.
        bool isReceivable = control.Code == "1103001";
        // Documents with no party map to Guid.Empty, and that key later collects the "not linked"
        // row.
        var owner    = new Dictionary<Guid, Guid>();
        List<(Guid Id, string Code, string Name)> names;

        // The indexer overwrites, so if the same id appears in two document sets, the one loaded
        // later wins; vouchers are loaded last in both branches.
        void Add(IEnumerable<(Guid Id, Guid? Party)> items)
        {
            foreach (var (id, party) in items) owner[id] = party ?? Guid.Empty;
        }

        if (isReceivable)
        {
            // Deleted parties are left out of the names, so they get no row of their own.
            var parties = await _context.Customers.AsNoTracking()
                .Where(c => c.CompanyId == companyId && !c.IsDeleted)
                .Select(c => new { c.Id, c.Code, c.Name })
                .ToListAsync(ct);
            names = parties.Select(c => (c.Id, c.Code, c.Name)).ToList();

            // Documents are read without a deleted filter: every document of the company can route
            // postings.
            var invoices = await _context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, P = (Guid?)i.CustomerId }).ToListAsync(ct);
            Add(invoices.Select(x => (x.Id, x.P)));

            var receipts = await _context.CustomerReceipts.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, P = (Guid?)r.CustomerId }).ToListAsync(ct);
            Add(receipts.Select(x => (x.Id, x.P)));

            var credits = await _context.CustomerCreditNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId)
                .Select(n => new { n.Id, P = (Guid?)n.CustomerId }).ToListAsync(ct);
            Add(credits.Select(x => (x.Id, x.P)));

            var returns = await _context.CustomerReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, P = (Guid?)r.CustomerId }).ToListAsync(ct);
            Add(returns.Select(x => (x.Id, x.P)));

            // A voucher with no customer maps to Guid.Empty, so its postings go to the unlinked
            // row instead of being dropped.
            var refunds = await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId)
                .Select(v => new { v.Id, P = (Guid?)v.CustomerId }).ToListAsync(ct);
            Add(refunds.Select(x => (x.Id, x.P)));
        }
        else
        {
            var parties = await _context.Suppliers.AsNoTracking()
                .Where(s => s.CompanyId == companyId && !s.IsDeleted)
                .Select(s => new { s.Id, s.Code, s.Name })
                .ToListAsync(ct);
            names = parties.Select(s => (s.Id, s.Code, s.Name)).ToList();

            var invoices = await _context.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, P = (Guid?)i.SupplierId }).ToListAsync(ct);
            Add(invoices.Select(x => (x.Id, x.P)));

            var payments = await _context.SupplierPayments.AsNoTracking()
                .Where(p => p.CompanyId == companyId)
                .Select(p => new { p.Id, P = (Guid?)p.SupplierId }).ToListAsync(ct);
            Add(payments.Select(x => (x.Id, x.P)));

            var returns = await _context.SupplierReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, P = (Guid?)r.SupplierId }).ToListAsync(ct);
            Add(returns.Select(x => (x.Id, x.P)));

            var debits = await _context.SupplierDebitNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId)
                .Select(n => new { n.Id, P = (Guid?)n.SupplierId }).ToListAsync(ct);
            Add(debits.Select(x => (x.Id, x.P)));

            var adjs = await _context.ExchangeAdjustments.AsNoTracking()
                .Where(a => a.CompanyId == companyId)
                .Select(a => new { a.Id, P = (Guid?)a.SupplierId }).ToListAsync(ct);
            Add(adjs.Select(x => (x.Id, x.P)));

            var refunds = await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId)
                .Select(v => new { v.Id, P = (Guid?)v.SupplierId }).ToListAsync(ct);
            Add(refunds.Select(x => (x.Id, x.P)));
        }

        // A party's own id maps to itself, so postings that reference the party directly still
        // count. TryAdd keeps any document mapping already stored under that id.
        foreach (var p in names) owner.TryAdd(p.Id, p.Id);

        // Only the control account's lines count. Those whose Account is neither a known document
        // nor a party are left out of the whole report.
        var scope = postings.Where(p => p.AccountCode == control.Code && owner.ContainsKey(p.RefId ?? Guid.Empty)).ToList();
        // Party rows and the unlinked row show all of their postings.
        var byParty = scope.ToLookup(p => owner[p.RefId ?? Guid.Empty]);

        if (side.HasValue)
        {
            // The total keeps every posting of a party whose balance is on that side, as the rows
            // do: invoice 100 and receipt 40 is a debit balance of 60, kept whole for Debit.
            var kept = byParty.Where(g => IsRelevant(g, side)).Select(g => g.Key).ToHashSet();
            // The total below is built from this narrowed scope, so it matches the rows shown.
            scope = scope.Where(p => kept.Contains(owner[p.RefId ?? Guid.Empty])).ToList();
        }

        var kind = isReceivable ? PartyKind.Customer : PartyKind.Supplier;
        var rows = new List<ReportRow>();
        // Gathers parties that are settled in the period and hidden under WithBalanceOnly.
        var hidden = new SettledLine();

        foreach (var p in names.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A lookup returns an empty group for a missing key, so a party with no postings still
            // reaches IsRelevant and PartyMovement.
            if (!IsRelevant(byParty[p.Id], side)) continue;

            var (o, d, c, cl) = PartyMovement(byParty[p.Id], from, to);
            // Under HideZero an all-zero party is dropped entirely, not even added to the settled
            // line.
            if (_options.HideZero && o == 0 && d == 0 && c == 0 && cl == 0) continue;

            // Example: opening 50, debit 0, credit 50 gives a closing of 0, so the 50/0/50 goes
            // into the settled line instead of a row.
            if (_options.WithBalanceOnly && cl == 0)
            {
                hidden.Add(o, d, c);
                continue;
            }

            rows.Add(new ReportRow(p.Code, p.Name, 0, ReportRowStyle.Normal,
                new decimal?[] { o, d, c, cl }, PartyKind: kind, PartyId: p.Id));
        }

        // Postings with a null RefId don't reach this group unless some id in the map equals
        // Guid.Empty, so this row normally holds only documents without a party.
        var none = PartyMovement(byParty[Guid.Empty], from, to);
        // The row carries the control account's code and id instead of a party id, and is marked
        // unassigned.
        if ((none.Opening != 0 || none.Debit != 0 || none.Credit != 0 || none.Closing != 0) &&
            IsRelevant(byParty[Guid.Empty], side))
            rows.Add(new ReportRow(control.Code,
                isReceivable ? "Not linked to a customer" : "Not linked to a supplier", 0,
                ReportRowStyle.Normal, new decimal?[] { none.Opening, none.Debit, none.Credit, none.Closing },
                AccountId: control.Id, PartyKind: null, PartyId: null, IsUnassigned: true));

        // Called after the party and unlinked rows, so anything it adds sits before the total.
        hidden.AddTo(rows, isReceivable ? "customer" : "supplier");

        // The total is computed from postings, not by summing rows, so it still includes settled
        // parties folded into the hidden line.
        var out_ = PartyMovement(scope, from, to);
        rows.Add(new ReportRow(null, $"Total {control.Name}", 0, ReportRowStyle.Total,
            new decimal?[] { out_.Opening, out_.Debit, out_.Credit, out_.Closing }));

        // The side that means "owed to us" is Debit for customers and Credit for suppliers. No
        // side gives the plain party word.
        var sideWord = isReceivable
            ? side switch { PartyBalanceSide.Debit => "customers who owe us", PartyBalanceSide.Credit => "advances from customers", _ => "customers" }
            : side switch { PartyBalanceSide.Credit => "suppliers we owe", PartyBalanceSide.Debit => "advances to suppliers", _ => "suppliers" };

        var table = new ReportTable(
            FinancialReportKind.GroupSummary,
            $"{control.Code} {control.Name} — {sideWord}",
            Between(from, to),
            new[] { "Opening", "Debit", "Credit", "Closing" },
            rows,
            Note: isReceivable ? "Click a customer to open their statement." : "Click a supplier to open their statement.",
            Hierarchical: true,
            DrCrColumns: new[] { 0, 3 });

        return table;
    }
}
