/*
 * Answers the purchase register query for the current company. It runs the tenant check and the
 * report-access check first, then loads the confirmed bills in the date range and their amounts.
 * It then adds supplier names from one in-memory dictionary and sorts the rows in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Purchase Register: one row per confirmed supplier bill in a date range, with its
/// tax, further tax, advance tax and settled amounts.
/// </summary>
public sealed class GetPurchaseRegisterQueryHandler : IRequestHandler<GetPurchaseRegisterQuery, Result<IReadOnlyList<PurchaseRegisterRowDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetPurchaseRegisterQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<PurchaseRegisterRowDto>>> Handle(GetPurchaseRegisterQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PurchaseRegisterRowDto>>();

        // A non-null result from the gate means access is refused, and it is returned as the
        // failure before any data is read.
        var denied = ReportGate.Refuses("PurchaseRegister", "Purchase Register");
        if (denied is not null)
            return Result.Failure<IReadOnlyList<PurchaseRegisterRowDto>>(denied);

        // The lower bound comes from the gate rather than straight from request.FromDate; ToDate
        // is passed through unchanged.
        var stampFrom = await ReportGate.FromAsync(_context, companyId, request.FromDate, ct);
        var q = PurchaseReportHelpers.ConfirmedBills(_context, companyId, stampFrom, request.ToDate)
            .Select(i => new
            {
                i.Id, i.InvoiceDate, i.DocumentNumber, i.SupplierId,
                i.SupplierBillNumber,
                // Amount before tax, net of the bill's discount.
                SubTotal = i.SubTotal - i.DiscountAmount,
                i.TaxAmount, i.TotalAmount, i.FurtherTaxAmount, i.AdvanceTaxAmount, i.PaidAmount,
            });

        // The bills are materialized here, so the ordinal sort and the dictionary lookup below run
        // in memory.
        var list = await q.ToListAsync(ct);
        // One bulk supplier-name lookup — no per-row N+1.
        var suppliers = await _context.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new { s.Id, s.Name })
            .ToDictionaryAsync(s => s.Id, ct);

        // Rows are sorted newest date first, then by document number in descending ordinal order.
        // A missing supplier shows as "Supplier", and a bill paid 120 with a total of 100 reports
        // 100 settled.
        return Result.Success<IReadOnlyList<PurchaseRegisterRowDto>>(list
            .OrderByDescending(b => b.InvoiceDate).ThenByDescending(b => b.DocumentNumber, StringComparer.Ordinal)
            .Select(b => new PurchaseRegisterRowDto(
                b.Id, b.InvoiceDate, b.DocumentNumber,
                suppliers.GetValueOrDefault(b.SupplierId)?.Name ?? "Supplier",
                b.SupplierBillNumber,
                b.SubTotal, b.TaxAmount, b.TotalAmount,
                b.FurtherTaxAmount, b.AdvanceTaxAmount,
                // Amount settled, capped at the bill.
                Math.Min(b.PaidAmount, b.TotalAmount)))
            .ToList());
    }
}
