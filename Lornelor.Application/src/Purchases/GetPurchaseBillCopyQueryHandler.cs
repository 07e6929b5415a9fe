using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Returns what an operator needs to "copy" an existing supplier bill into the Receive-Bill
/// form as a prefill: supplier, dates, supplier bill number and FBRInv#, notes, tax, the line
/// items at their original quantities/prices (DisplayQuantity shown back as typed, e.g.
/// 2 cartons) and the bill's extras. Nothing is written; the result only fills an unsaved form.
/// </summary>
public sealed class GetPurchaseBillCopyQueryHandler : IRequestHandler<GetPurchaseBillCopyQuery, Result<PurchaseBillCopyDto>>
{
    private readonly IApplicationDbContext _context;

    public GetPurchaseBillCopyQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<PurchaseBillCopyDto>> Handle(GetPurchaseBillCopyQuery request, CancellationToken ct)
    {
        // Without a company in scope nothing is queried, and the request fails before any bill
        // lookup.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PurchaseBillCopyDto>();

        // Filtering on CompanyId and IsDeleted makes a bill from another company, or a deleted
        // one, fail exactly like a missing bill. It is read without tracking because nothing is
        // saved.
        var bill = await _context.PurchaseInvoices.AsNoTracking()
            .Include(b => b.Lines)
            .FirstOrDefaultAsync(b => b.Id == request.Id && b.CompanyId == companyId && !b.IsDeleted, ct);

        if (bill is null)
            return Result.Failure<PurchaseBillCopyDto>("Purchase bill not found.");

        // Deleted lines are dropped, and the rest are ordered by LineNumber so the form reopens
        // them in the original bill's sequence.
        return Result.Success(new PurchaseBillCopyDto(
            bill.SupplierId,
            bill.InvoiceDate,
            bill.DueDate,
            bill.SupplierBillNumber,
            bill.SupplierFbrInvoiceNumber,
            bill.Notes,
            bill.TaxAmount,
            bill.Lines
                .Where(l => !l.IsDeleted)
                .OrderBy(l => l.LineNumber)
                .Select(l => new PurchaseBillCopyLineDto(
                    l.ProductId,
                    l.Quantity,
                    l.UnitPrice,
                    // Preserve how the original line was displayed: a line entered as
                    // "2 cartons" reopens as 2 cartons.
                    l.UnitOfMeasure,
                    l.DisplayQuantity,
                    l.DisplayUnit,
                    l.LineDescription,
                    // SRO/schedule reference + retail/scheme/per-line discount captured on the
                    // original bill carry over.
                    l.SroScheduleNo,
                    l.SroItemSerialNo,
                    l.RetailPrice,
                    l.SchemeRate,
                    l.DiscountAmount)).ToList(),
            PurchaseBillExtras.Of(bill, null)));
    }
}
