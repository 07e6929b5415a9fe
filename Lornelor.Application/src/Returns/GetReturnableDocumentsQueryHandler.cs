/*
 * Lists posted, non-deleted invoices of the current company that a return can be raised against.
 * It builds the list from sales or purchase invoices depending on the kind, filtered by an
 * optional search term. It returns at most one page, newest invoice date first.
 */
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Returns;

public sealed class GetReturnableDocumentsQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetReturnableDocumentsQuery, Result<IReadOnlyList<ReturnableDocumentDto>>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<IReadOnlyList<ReturnableDocumentDto>>> Handle(GetReturnableDocumentsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ReturnableDocumentDto>>();

        // The cap is applied after searching and sorting, so a term can reach older invoices, but
        // never more than 200 of them.
        const int pageSize = 200;
        // A null search becomes "", and "" switches the text filter off in both queries below.
        var term = request.Search?.Trim() ?? string.Empty;

        if (request.Kind == ReturnKind.Sales)
        {
            var sales = await _context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status == DocumentStatus.Posted
                            && (term == "" || i.InvoiceNumber.Contains(term) || i.CustomerName.Contains(term)))
                .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.InvoiceNumber)
                .Take(pageSize).Select(i => new ReturnableDocumentDto(i.Id, i.InvoiceNumber, i.InvoiceDate, i.CustomerName, i.TotalAmount))
                .ToListAsync(ct);
            return Result.Success<IReadOnlyList<ReturnableDocumentDto>>(sales);
        }

        // The term and each searched field are lowercased, so the purchase search ignores case.
        var like = term.ToLowerInvariant();
        var purchases = await (
                from i in _context.PurchaseInvoices.AsNoTracking()
                where i.CompanyId == companyId && !i.IsDeleted && i.Status == DocumentStatus.Posted
                join sup in _context.Suppliers.AsNoTracking() on i.SupplierId equals sup.Id into sj
                from sup in sj.DefaultIfEmpty()
                select new { i.Id, i.DocumentNumber, i.InvoiceDate, i.TotalAmount, i.SupplierBillNumber, Name = sup != null ? sup.Name : "Supplier" }
            ).Where(x => like == "" || x.DocumentNumber.ToLower().Contains(like) || x.Name.ToLower().Contains(like)
                         || (x.SupplierBillNumber != null && x.SupplierBillNumber.ToLower().Contains(like)))
            .OrderByDescending(x => x.InvoiceDate).ThenByDescending(x => x.DocumentNumber)
            .Take(pageSize)
            .Select(x => new ReturnableDocumentDto(x.Id, x.DocumentNumber, x.InvoiceDate, x.Name, x.TotalAmount))
            .ToListAsync(ct);
        return Result.Success<IReadOnlyList<ReturnableDocumentDto>>(purchases);
    }
}
