/*
 * Finds the most recent posted unit price for one product and one party, reading sales invoices
 * when the request is for a sale and purchase invoices otherwise. Both paths are scoped to the
 * current company and skip deleted headers and lines. The purchase path is skipped when the
 * current user's limits hide costs.
 */
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

public sealed class GetLastRateQueryHandler :
    IRequestHandler<GetLastRateQuery, Result<LastRateDto>>
{
    /// <summary>
    /// The database context and the current user are both supplied by the constructor.
    /// </summary>
    private IApplicationDbContext db;
    private ICurrentUserService user;
    public GetLastRateQueryHandler(IApplicationDbContext db,
    ICurrentUserService user)
    { this.db = db; this.user = user; }

    public async Task<Result<LastRateDto>> Handle(
    GetLastRateQuery request, CancellationToken ct)
    {
        // With no company in scope, the handler returns the missing-company failure and runs no
        // query.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<LastRateDto>();

        // Sale selects the customer-invoice path, and PartyId is then read as the customer.
        if (request.Sale)
        {
            // The newest invoice date wins, and CreatedOn breaks ties on the same date, so the
            // later-created of two same-day invoices is taken.
            var row = await db.SalesInvoiceLines.AsNoTracking()
                .Join(db.SalesInvoices.AsNoTracking(),
                    line => line.SalesInvoiceId,
                    invoice => invoice.Id,
                    (line, invoice) => new { line, invoice })
                .Where(x => x.invoice.CompanyId == companyId
                    && x.invoice.CustomerId == request.PartyId
                    && !x.invoice.IsDeleted && !x.line.IsDeleted
                    && x.invoice.Status == Domain.Enums.
                        DocumentStatus.Posted
                    && x.line.ProductId == request.ProductId)
                .OrderByDescending(x => x.invoice.InvoiceDate)
                .ThenByDescending(x => x.invoice.CreatedOn)
                .Select(x => new LastRateDto(x.line.UnitPrice,
                    x.invoice.InvoiceDate,
                    x.invoice.InvoiceNumber))
                .FirstOrDefaultAsync(ct);
            // When no posted line matches, the success result carries null.
            return Result.Success(row);
        }

        // When costs are hidden, the result is a null success, the same as finding no purchase.
        if (user.Limits?.HideCosts == true)
            return Result.Success<LastRateDto?>(null);

        // Here PartyId is read as the supplier, and the bill's DocumentNumber fills the reference
        // field.
        var purchase = await db.PurchaseInvoiceLines.AsNoTracking()
            .Join(db.PurchaseInvoices.AsNoTracking(),
                line => line.PurchaseInvoiceId,
                bill => bill.Id,
                (line, bill) => new { line, bill })
            .Where(x => x.bill.CompanyId == companyId
                && x.bill.SupplierId == request.PartyId
                && !x.bill.IsDeleted && !x.line.IsDeleted
                && x.bill.Status == Domain.Enums.DocumentStatus.Posted
                && x.line.ProductId == request.ProductId)
            .OrderByDescending(x => x.bill.InvoiceDate)
            .ThenByDescending(x => x.bill.CreatedOn)
            .Select(x => new LastRateDto(x.line.UnitPrice,
                x.bill.InvoiceDate, x.bill.DocumentNumber))
            .FirstOrDefaultAsync(ct);
        return Result.Success(purchase);
    }
}
