/*
 * Builds a customer statement as running-balance lines, for the customer alone or with its direct
 * child customers. Each party's invoices on account, receipts, credit notes, returns against
 * invoices on account, opening balances and note vouchers in the date window are fetched. They are
 * turned into debit or credit lines, sorted and appended to one shared list. That list is sorted
 * again by date, order and number, and a single balance is accumulated over it. When the company
 * keeps ledger items, labels gathered per document number are attached last, and the first label
 * seen for a number is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

public sealed class GetCustomerStatementQueryHandler
    : IRequestHandler<GetCustomerStatementQuery, Result<IReadOnlyList<PartyStatementLineDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetCustomerStatementQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<PartyStatementLineDto>>> Handle(
        GetCustomerStatementQuery request,
        CancellationToken cancellationToken)
    {
        // Without a company in tenant scope the handler returns the scope's failure result before
        // any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<PartyStatementLineDto>>();
        }

        // The lookup requires the same company and no soft delete, so a customer of another
        // company or a deleted one ends in "Customer not found."
        var customer = await _context.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(
                c => c.Id == request.CustomerId && c.CompanyId == companyId && !c.IsDeleted,
                cancellationToken);

        if (customer == null)
        {
            return Result.Failure<IReadOnlyList<PartyStatementLineDto>>("Customer not found.");
        }

        // Both bounds are cut to midnight and compared inclusively below; a missing bound becomes
        // the DateTime extreme, leaving that side open.
        var from = request.From?.Date ?? DateTime.MinValue;
        var to = request.To?.Date ?? DateTime.MaxValue;

        // With-sub-customers: the customer and every direct child. A child's
        // lines carry its name as a tag on the document type.
        var customerIds = new List<(Guid Id, string? Tag)> { (customer.Id, null) };
        if (request.WithSubCustomers)
        {
            customerIds.AddRange((await _context.Customers
                .AsNoTracking()
                .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.ParentCustomerId == customer.Id)
                .Select(c => new { c.Id, c.Name })
                .ToListAsync(cancellationToken))
                .Select(c => (c.Id, (string?)c.Name)));
        }

        // Order ranks lines that share a date: -1 for opening balances, 0 for invoices and 1 for
        // every credit-side document and note voucher.
        var entries = new List<(DateTime Date, string Number, string Type, decimal Debit, decimal Credit, int Order)>();
        // Maps a document number to its item label across every party in the loop, compared
        // ordinally.
        var items = new Dictionary<string, string>(StringComparer.Ordinal);

        // Item labels per document number, only when the company keeps ledger items.
        var options = await CompanyOptions.LoadAsync(_context, companyId, cancellationToken);

        // Each party is queried separately, so the queries below run once per customer in the
        // list.
        foreach (var (customerId, tag) in customerIds)
        {
            var lines = new List<(DateTime Date, string Number, string Type, decimal Debit, decimal Credit, int Order)>();

            // Ids of the customer's invoices on account (no payment mode: not collected on issue); only
            // returns against them reach the statement.
            var creditInvoiceIds = await _context.SalesInvoices
                .AsNoTracking()
                .Where(i => i.CompanyId == companyId
                    && i.CustomerId == customerId
                    && i.PaymentMode == null)
                .Select(i => i.Id)
                .ToListAsync(cancellationToken);

            // Unlike the id list above, this set also drops deleted, draft and cancelled invoices
            // and keeps only dates inside the window.
            var invoices = await _context.SalesInvoices
                .AsNoTracking()
                .Where(i => i.CompanyId == companyId
                    && i.CustomerId == customerId
                    && !i.IsDeleted
                    && i.Status != DocumentStatus.Draft
                    && i.Status != DocumentStatus.Cancelled
                    && i.PaymentMode == null
                    && i.InvoiceDate >= from
                    && i.InvoiceDate <= to)
                // A till sale on account owes only what wasn't paid at the till.
                .Select(i => new { i.InvoiceDate, i.InvoiceNumber, TotalAmount = i.IsPosSale ? i.TotalAmount - i.PosCashPaid - i.PosCardPaid - i.PosWalletPaid : i.TotalAmount })
                .ToListAsync(cancellationToken);

            // Receipts have no status filter; every non-deleted receipt in the window counts as a
            // credit.
            var receipts = await _context.CustomerReceipts
                .AsNoTracking()
                .Where(r => r.CompanyId == companyId
                    && r.CustomerId == customerId
                    && !r.IsDeleted
                    && r.ReceiptDate >= from
                    && r.ReceiptDate <= to)
                .Select(r => new { r.ReceiptDate, r.DocumentNumber, r.Amount, r.JournalEntryId })
                .ToListAsync(cancellationToken);

            var creditNotes = await _context.CustomerCreditNotes
                .AsNoTracking()
                .Where(n => n.CompanyId == companyId
                    && n.CustomerId == customerId
                    && !n.IsDeleted
                    && n.CreditDate >= from
                    && n.CreditDate <= to)
                .Select(n => new { n.CreditDate, n.DocumentNumber, n.Amount })
                .ToListAsync(cancellationToken);

            // Sales returns against the customer's credit invoices; returns
            // without an invoice stay out.
            var returns = await _context.CustomerReturns
                .AsNoTracking()
                .Where(r => r.CompanyId == companyId
                    && !r.IsDeleted
                    && r.Status != DocumentStatus.Cancelled
                    && r.SalesInvoiceId != null
                    && creditInvoiceIds.Contains(r.SalesInvoiceId.Value)
                    && r.ReturnDate >= from
                    && r.ReturnDate <= to)
                .Select(r => new { r.ReturnDate, r.DocumentNumber, r.TotalAmount })
                .ToListAsync(cancellationToken);

            // Each opening entry carries a signed amount in its third element, which becomes the
            // debit or the credit below.
            var openingBalances = await PartyOpenings.EntriesAsync(_context, companyId, PartyKind.Customer, customerId, cancellationToken);

            // Openings dated outside the window are dropped, so they never enter the running
            // balance.
            var period = openingBalances.Where(o => o.Date >= from && o.Date <= to).ToList();

            // A positive amount becomes a debit and a negative one a credit with its sign flipped;
            // for example, -250 gives Debit 0 and Credit 250.
            lines.AddRange(period
                .Select(o => (o.Date, o.Item2, "Opening balance", Debit: o.Item3 > 0 ? o.Item3 : 0m, Credit: o.Item3 < 0 ? -o.Item3 : 0m, Order: -1)));

            lines.AddRange(invoices.Select(i => (i.InvoiceDate, i.InvoiceNumber, "Sales Invoice", i.TotalAmount, 0m, 0)));
            // A receipt with a journal entry gets " · JE" added to its number, and that changed
            // number is the one used for sorting and for the item lookup at the end.
            lines.AddRange(receipts.Select(r => (r.ReceiptDate, r.DocumentNumber + (r.JournalEntryId.HasValue ? " · JE" : string.Empty), "Payment Receipt", 0m, r.Amount, 1)));
            lines.AddRange(returns.Select(r => (r.ReturnDate, r.DocumentNumber, "Sales Return", 0m, r.TotalAmount, 1)));
            lines.AddRange(creditNotes.Select(n => (n.CreditDate, n.DocumentNumber, "Credit Note", 0m, n.Amount, 1)));
            // Note vouchers keep their own debit and credit and their own type text, but all of
            // them take Order 1.
            lines.AddRange((await PartyNoteVouchers.ForStatementAsync(_context, companyId, isCustomer: true, customerId, from, to, cancellationToken)).Select(n => (n.Date, n.Number, n.Type, n.Debit, n.Credit, 1)));

            // Sorts by date, then by Order, then by document number as a string.
            lines = lines
                .OrderBy(e => e.Date)
                .ThenBy(e => e.Order)
                .ThenBy(e => e.Number)
                .ToList();

            // A child's type text gets its name added, for example "Sales Invoice · Branch A"; the
            // parent's lines pass through unchanged.
            entries.AddRange(tag != null
                ? lines.Select(e => (e.Date, e.Number, e.Type + " · " + tag, e.Debit, e.Credit, e.Order))
                : lines);

            // Labels are merged per party; on a duplicate number TryAdd keeps the label of the
            // party met first.
            if (options.Features.LedgerItems)
            {
                var map = await PartyItems.ByNumberAsync(_context, companyId, isCustomer: true, customerId, cancellationToken);
                foreach (var (number, label) in map)
                {
                    items.TryAdd(number, label);
                }
            }
        }

        // The second sort interleaves parent and child lines by date, so the balance below is one
        // combined figure.
        entries = entries
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Order)
            .ThenBy(e => e.Number)
            .ToList();

        // The balance starts at zero, not at any total from before From. For example, an invoice
        // of 1000 followed by a receipt of 400 gives balances 1000 and 600.
        var balance = 0m;
        var result = new List<PartyStatementLineDto>(entries.Count);
        foreach (var entry in entries)
        {
            balance += entry.Debit - entry.Credit;
            // Items starts as null and is filled only in the final step.
            result.Add(new PartyStatementLineDto(entry.Date, entry.Number, entry.Type, entry.Debit, entry.Credit, balance, null));
        }

        // A with-expression copies a line and sets its Items only where its document number has a
        // label; other lines are returned as they are.
        return Result.Success<IReadOnlyList<PartyStatementLineDto>>(result.Select(line =>
            items.TryGetValue(line.DocumentNumber, out var group) ? line with { Items = group } : line).ToList());
    }
}
