/*
 * Builds the current company's advance-tax report rows from three sources. Confirmed purchase
 * bills with a positive advance-tax charge become positive rows. Supplier returns and bill-linked
 * debit notes become negative credit rows. Tenant and report-gate checks run first, and the gate's
 * start date plus the request's end date bound all three sources. Credit rows share one shape and
 * are linked to their source bill and supplier through two dictionaries loaded in bulk.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Advance Tax Collected by Suppliers report. Source data: the advance-tax charge on confirmed purchase bills,
/// offset by supplier returns and debit notes raised against a bill.
/// </summary>
public sealed class GetAdvanceTaxCollectedQueryHandler
    : IRequestHandler<GetAdvanceTaxCollectedQuery, Result<IReadOnlyList<AdvanceTaxCollectedRowDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetAdvanceTaxCollectedQueryHandler(IApplicationDbContext context) { _db = context; }

    public async Task<Result<IReadOnlyList<AdvanceTaxCollectedRowDto>>> Handle(
        GetAdvanceTaxCollectedQuery request, CancellationToken ct)
    {
        // Without a company in scope it fails before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<AdvanceTaxCollectedRowDto>>();

        // A non-null refusal message means the report is blocked, and it is returned as the
        // failure.
        var refusal = ReportGate.Refuses("AdvanceTaxCollected", "Advance Tax Collected by Suppliers");
        if (refusal != null) return Result.Failure<IReadOnlyList<AdvanceTaxCollectedRowDto>>(refusal);

        // The lower date bound comes from the gate rather than straight from the request. When it
        // is null, no lower bound is applied.
        var fromBackdating = await ReportGate.FromAsync(_db, companyId, request.FromDate, ct);

        var confirmed = PurchaseReportHelpers.ConfirmedBills(_db, companyId, fromBackdating, request.ToDate);
        // Base is the bill's taxable value: SubTotal 1000, DiscountAmount 50, TaxAmount 150 and
        // FurtherTaxAmount 0 give 1100.
        var bills = await confirmed
            .Where(i => i.AdvanceTaxAmount > 0)
            .Select(i => new
            {
                i.Id, i.InvoiceDate, i.DocumentNumber, i.SupplierId, i.SupplierBillNumber,
                i.AdvanceTaxSection, i.AdvanceTaxPercent, i.AdvanceTaxAmount,
                Base = i.SubTotal - i.DiscountAmount + i.TaxAmount + i.FurtherTaxAmount,
            })
            .ToListAsync(ct);

        // Only non-deleted, non-cancelled returns with positive advance tax count, and both bounds
        // compare date parts only.
        var returns = _db.SupplierReturns.AsNoTracking().Where(r =>
            r.CompanyId == companyId && !r.IsDeleted && r.Status != DocumentStatus.Cancelled && r.AdvanceTaxAmount > 0);
        if (fromBackdating is { } f) returns = returns.Where(r => r.ReturnDate >= f.Date);
        if (request.ToDate is { } t) returns = returns.Where(r => r.ReturnDate <= t.Date);
        var creditRows = await returns
            .Select(r => new
            {
                r.Id, r.ReturnDate, r.DocumentNumber, r.SupplierId, r.PurchaseInvoiceId,
                r.AdvanceTaxAmount, r.TotalAmount,
            })
            .ToListAsync(ct);

        // A debit note against a bill carries its advance-tax portion as whatever its amount holds beyond sub-total and sales tax.
        var notes = _db.SupplierDebitNotes.AsNoTracking().Where(n =>
            n.CompanyId == companyId && !n.IsDeleted && n.PurchaseInvoiceId != null && (n.Amount - n.SubTotal - n.TaxAmount) > 0.004m);
        // The date window matches the one used for returns.
        if (fromBackdating is { } nf) notes = notes.Where(n => n.DebitDate >= nf.Date);
        if (request.ToDate is { } nt) notes = notes.Where(n => n.DebitDate <= nt.Date);
        var noteRows = await notes.Select(n => new
        {
            n.Id, n.DebitDate, n.DocumentNumber, n.SupplierId, n.PurchaseInvoiceId, n.Amount, n.SubTotal, n.TaxAmount,
        }).ToListAsync(ct);
        // Debit notes are projected with the same property names, types and order as return rows,
        // so both are one anonymous type and AddRange accepts them. Amount 1170, SubTotal 1000 and
        // TaxAmount 150 give advance tax 20.
        creditRows.AddRange(noteRows.Select(n => new
        {
            n.Id, ReturnDate = n.DebitDate, n.DocumentNumber, n.SupplierId, n.PurchaseInvoiceId,
            AdvanceTaxAmount = n.Amount - n.SubTotal - n.TaxAmount, TotalAmount = n.Amount,
        }));

        // Annotate a return with the invoice it was raised against, so the row points back at
        // its source bill.
        var returnedFrom = creditRows
            .Where(r => r.PurchaseInvoiceId != null)
            .Select(r => r.PurchaseInvoiceId!.Value)
            .Distinct().ToList();
        // One query fetches every bill that any credit row references.
        var sources = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => returnedFrom.Contains(i.Id))
            .Select(i => new { i.Id, i.DocumentNumber, i.SupplierBillNumber, i.AdvanceTaxSection, i.AdvanceTaxPercent })
            .ToDictionaryAsync(i => i.Id, ct);
        // Every supplier of the company is loaded once and shared by both row builders.
        var suppliers = await _db.Suppliers.AsNoTracking().Where(s => s.CompanyId == companyId)
            .Select(s => new { s.Id, s.Name, s.NTNCNIC, s.Cnic })
            .ToDictionaryAsync(s => s.Id, ct);

        // Bills and credits are merged, then ordered by date, with ties broken by document number
        // using ordinal comparison.
        var rows = bills.Select(b =>
        {
            // An unknown supplier yields the name "Supplier" and null tax identifiers.
            var s = suppliers.GetValueOrDefault(b.SupplierId);
            return new AdvanceTaxCollectedRowDto(
                b.Id, false, b.InvoiceDate, b.DocumentNumber,
                s?.Name ?? "Supplier", s?.NTNCNIC, s?.Cnic, b.SupplierBillNumber,
                b.AdvanceTaxSection ?? "236G", b.Base, b.AdvanceTaxPercent, b.AdvanceTaxAmount);
        }).Concat(creditRows.Select(r =>
        {
            var s = suppliers.GetValueOrDefault(r.SupplierId);
            // A credit with no linked bill, or one not found, keeps its plain number and gets
            // percent 0 and section "236G".
            var source = r.PurchaseInvoiceId != null ? sources.GetValueOrDefault(r.PurchaseInvoiceId.Value) : null;
            // A return with TotalAmount 1100 and AdvanceTaxAmount 10 gives base -1090 and tax -10.
            return new AdvanceTaxCollectedRowDto(
                r.Id, true, r.ReturnDate,
                source == null ? r.DocumentNumber : $"{r.DocumentNumber} (return on {source.DocumentNumber})",
                s?.Name ?? "Supplier", s?.NTNCNIC, s?.Cnic, source?.SupplierBillNumber,
                source?.AdvanceTaxSection ?? "236G", -(r.TotalAmount - r.AdvanceTaxAmount), source?.AdvanceTaxPercent ?? 0m, -r.AdvanceTaxAmount);
        })).OrderBy(r => r.Date).ThenBy(r => r.DocumentNumber, StringComparer.Ordinal).ToList();

        return Result.Success<IReadOnlyList<AdvanceTaxCollectedRowDto>>(rows);
    }
}
