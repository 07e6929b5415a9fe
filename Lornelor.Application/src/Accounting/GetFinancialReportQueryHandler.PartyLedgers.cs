/*
 * Splits the postings on one control account into a ledger per customer or supplier of a company,
 * plus a catch-all ledger for postings that can't be matched. It first loads the company's parties
 * and builds an owner map from the ids of each related document kind to the party on that
 * document. Postings are then grouped by the owner of their RefId. Party ledgers come out sorted
 * by name, with the unmatched ledger, if any, appended last.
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
    private async Task<IReadOnlyList<PartyLedger>> BuildPartyLedgersAsync(
        Guid companyId, ChartOfAccount control, IReadOnlyList<Posting> postings, CancellationToken ct)
    {
        // Only an exact match on this code selects the customer branch; every other control
        // account is handled as a supplier account.
        var isCustomer = control.Code == "1103001";

        // Keys are document ids or party ids; values are the party they belong to.
        var owner = new Dictionary<Guid, Guid>();

        // Each document maps to the customer or supplier it belongs to.
        void MapOwners(IEnumerable<(Guid Id, Guid? PartyId)> documents)
        {
            foreach (var (id, partyId) in documents)
            {
                // Documents with no party are skipped, and TryAdd keeps the first mapping, so a
                // later document kind sharing an id never overrides an earlier one.
                if (partyId is { } party) owner.TryAdd(id, party);
            }
        }

        List<(Guid Id, string Code, string Name)> parties;
        // Parties exclude deleted rows, but the document queries filter only by company, so a
        // deleted party's documents still map to that party's id.
        if (isCustomer)
        {
            var customersList = await _context.Customers.AsNoTracking()
                .Where(c => c.CompanyId == companyId && !c.IsDeleted)
                .Select(c => new { c.Id, c.Code, c.Name }).ToListAsync(ct);
            parties = customersList.Select(c => (c.Id, c.Code, c.Name)).ToList();

            MapOwners((await _context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, P = (Guid?)i.CustomerId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.CustomerReceipts.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, P = (Guid?)r.CustomerId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.CustomerCreditNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId)
                .Select(n => new { n.Id, P = (Guid?)n.CustomerId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.CustomerReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, P = (Guid?)r.CustomerId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId)
                .Select(v => new { v.Id, P = (Guid?)v.CustomerId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));
        }
        else
        {
            var suppliersList = await _context.Suppliers.AsNoTracking()
                .Where(s => s.CompanyId == companyId && !s.IsDeleted)
                .Select(s => new { s.Id, s.Code, s.Name }).ToListAsync(ct);
            parties = suppliersList.Select(s => (s.Id, s.Code, s.Name)).ToList();

            MapOwners((await _context.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, P = (Guid?)i.SupplierId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.SupplierPayments.AsNoTracking()
                .Where(p => p.CompanyId == companyId)
                .Select(p => new { p.Id, P = (Guid?)p.SupplierId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.SupplierReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .Select(r => new { r.Id, P = (Guid?)r.SupplierId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.SupplierDebitNotes.AsNoTracking()
                .Where(n => n.CompanyId == companyId)
                .Select(n => new { n.Id, P = (Guid?)n.SupplierId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.ExchangeAdjustments.AsNoTracking()
                .Where(a => a.CompanyId == companyId)
                .Select(a => new { a.Id, P = (Guid?)a.SupplierId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));

            MapOwners((await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId)
                .Select(v => new { v.Id, P = (Guid?)v.SupplierId }).ToListAsync(ct))
                .Select(x => (x.Id, x.P)));
        }

        // A party's own id resolves to itself.
        foreach (var party in parties)
        {
            // Lets a posting whose RefId is the party id itself land in that party's ledger.
            // TryAdd leaves any document mapping already stored under the same id in place.
            owner.TryAdd(party.Id, party.Id);
        }

        // A RefId that is null or not in the owner map groups under Guid.Empty. For example, a
        // posting on this account whose RefId is a sales invoice for customer C groups under C.
        // Postings whose owner is not in parties, such as a deleted party, fall into no ledger at
        // all.
        var byParty = postings
            .Where(p => p.AccountCode == control.Code)
            .ToLookup(p => p.RefId is { } source && owner.TryGetValue(source, out var party) ? party : Guid.Empty);

        var kind = isCustomer ? PartyKind.Customer : PartyKind.Supplier;

        // Indexing a lookup with a missing key yields an empty sequence, so every loaded party
        // gets a ledger, even one with no postings.
        var ledgers = parties
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new PartyLedger(kind, p.Id, p.Code, p.Name, byParty[p.Id].ToList()))
            .ToList();

        var unlinked = byParty[Guid.Empty].ToList();
        if (unlinked.Count > 0)
        {
            // The catch-all ledger has a null party id and borrows the control account code as its
            // code.
            ledgers.Add(new PartyLedger(kind, null, control.Code,
                isCustomer ? "Not linked to a customer" : "Not linked to a supplier", unlinked));
        }

        return ledgers;
    }
}
