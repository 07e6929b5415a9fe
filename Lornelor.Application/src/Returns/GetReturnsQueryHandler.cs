/*
 * Lists a company's returns as summary rows, either customer returns or supplier returns depending
 * on the query's kind. Each branch first loads the company's linked invoices into in-memory
 * dictionaries, plus supplier names for supplier returns. It then loads the non-deleted returns,
 * newest first, and joins them to those dictionaries in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Returns;

public sealed class GetReturnsQueryHandler : IRequestHandler<GetReturnsQuery, Result<IReadOnlyList<ReturnSummaryDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetReturnsQueryHandler(IApplicationDbContext context) { _context = context; }

    public async Task<Result<IReadOnlyList<ReturnSummaryDto>>> Handle(GetReturnsQuery request, CancellationToken ct)
    {
        // When no company is in scope, nothing is queried and TenantScope's failure result is
        // returned instead.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<ReturnSummaryDto>>();

        if (request.Kind == ReturnKind.Customer)
        {
            // Only the id, number and customer name are projected, so each return is matched to
            // its invoice by id without a query per row.
            var invoices = await _context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId)
                .Select(i => new { i.Id, i.InvoiceNumber, i.CustomerName })
                .ToDictionaryAsync(i => i.Id, ct);

            var rows = await _context.CustomerReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId && !r.IsDeleted)
                .OrderByDescending(r => r.ReturnDate).ThenByDescending(r => r.DocumentNumber)
                .ToListAsync(ct);

            return Result.Success<IReadOnlyList<ReturnSummaryDto>>(rows.Select(r =>
            {
                // A return with no invoice id, or whose invoice is not among this company's
                // invoices, gets null here, so the name falls back to "Customer" and the invoice
                // number stays null.
                var i = r.SalesInvoiceId is { } invoiceId && invoices.TryGetValue(invoiceId, out var found) ? found : null;
                // Net is total minus tax minus round-off: a total of 118.00, tax of 18.00 and
                // round-off of 0.40 give 99.60.
                return new ReturnSummaryDto(r.Id, r.DocumentNumber, r.ReturnDate, i?.CustomerName ?? "Customer",
                    i?.InvoiceNumber, r.TotalAmount - r.TaxAmount - r.RoundOffAmount, r.TaxAmount, r.TotalAmount, r.Reason, r.Status,
                    r.RoundOffAmount);
            }).ToList());
        }

        var bills = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId)
            .Select(i => new { i.Id, i.DocumentNumber })
            .ToDictionaryAsync(i => i.Id, ct);
        var suppliers = await _context.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var supplierReturns = await _context.SupplierReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted)
            .OrderByDescending(r => r.ReturnDate).ThenByDescending(r => r.DocumentNumber)
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<ReturnSummaryDto>>(supplierReturns.Select(r =>
        {
            var bill = r.PurchaseInvoiceId is { } billId && bills.TryGetValue(billId, out var found) ? found : null;
            // An unknown supplier id falls back to "Supplier", and the bill number is null when no
            // bill matches.
            return new ReturnSummaryDto(r.Id, r.DocumentNumber, r.ReturnDate, suppliers.GetValueOrDefault(r.SupplierId, "Supplier"),
                bill?.DocumentNumber, r.TotalAmount - r.TaxAmount - r.RoundOffAmount, r.TaxAmount, r.TotalAmount, r.Reason, r.Status,
                r.RoundOffAmount);
        }).ToList());
    }
}
