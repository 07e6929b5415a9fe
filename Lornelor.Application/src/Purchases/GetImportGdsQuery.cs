/*
 * Returns the current company's non-deleted import GDs as summary rows. Optional filters cover a
 * date range, cancelled status and a search term. Rows are sorted by GD date and then by creation
 * time, both newest first, and at most 1000 are returned. Supplier names, bill document numbers
 * and letter-of-credit numbers for the loaded rows are then fetched in three batched lookups and
 * merged into the DTOs.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Purchases;

/// <summary>The import register — GDs, newest first. Dates compare straight,
/// and the window is capped at 1000 rows.</summary>
public sealed record GetImportGdsQuery(
    DateTime? From = null,
    DateTime? To = null,
    string? Search = null,
    bool IncludeCancelled = true)
    : IRequest<Result<IReadOnlyList<ImportGdSummaryDto>>>;

public sealed class GetImportGdsQueryHandler
    : IRequestHandler<GetImportGdsQuery, Result<IReadOnlyList<ImportGdSummaryDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetImportGdsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Result<IReadOnlyList<ImportGdSummaryDto>>> Handle(
        GetImportGdsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ImportGdSummaryDto>>();

        var query = _db.ImportGds.AsNoTracking()
            .Where(g => g.CompanyId == companyId && !g.IsDeleted);

        // Only the bounds are cut to midnight, so a To of 15:30 on a day excludes a GD on that day
        // whose GdDate carries a time after midnight.
        if (request.From is { } from) query = query.Where(g => g.GdDate >= from.Date);
        if (request.To is { } to) query = query.Where(g => g.GdDate <= to.Date);
        if (!request.IncludeCancelled) query = query.Where(g => g.Status != ImportGdStatus.Cancelled);

        // An empty search skips filtering, while a whitespace-only search trims to an empty term
        // that every GD number contains.
        if (request.Search is { Length: > 0 } search)
        {
            // Upper-casing both the term and the columns makes the match ignore case, and null CPR
            // or BL/AWB numbers are skipped.
            string term = search.Trim().ToUpper();
            query = query.Where(g =>
                g.GdNumber.ToUpper().Contains(term)
                || (g.CprNumber != null && g.CprNumber.ToUpper().Contains(term))
                || (g.BlAwbNumber != null && g.BlAwbNumber.ToUpper().Contains(term)));
        }

        var rows = await query
            .OrderByDescending(g => g.GdDate).ThenByDescending(g => g.CreatedOn)
            .Take(1000)
            .ToListAsync(ct);

        var supplierIds = rows.Select(r => r.SupplierId).Distinct().ToList();
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var billIds = rows.Where(r => r.PurchaseInvoiceId.HasValue)
            .Select(r => r.PurchaseInvoiceId!.Value).ToList();
        // With query filters ignored, the company condition is applied explicitly so that only
        // this company's bills resolve.
        var bills = await _db.PurchaseInvoices.AsNoTracking().IgnoreQueryFilters()
            .Where(b => billIds.Contains(b.Id) && b.CompanyId == companyId)
            .ToDictionaryAsync(b => b.Id, b => b.DocumentNumber, ct);

        var lcIds = rows.Where(r => r.LetterOfCreditId.HasValue)
            .Select(r => r.LetterOfCreditId!.Value).ToList();
        var lcs = await _db.LettersOfCredit.AsNoTracking()
            .Where(l => lcIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Number, ct);

        // A missing supplier name becomes an empty string, while a missing bill or LC number stays
        // null. The total is DeclaredRupees + StockDuties + ChargesTotal, for example 100000 +
        // 25000 + 5000 = 130000.
        return Result.Success<IReadOnlyList<ImportGdSummaryDto>>(rows.Select(g => new ImportGdSummaryDto(
            g.Id, g.GdNumber, g.GdDate, g.Status,
            g.SupplierId, suppliers.GetValueOrDefault(g.SupplierId) ?? "",
            g.Currency, g.ExchangeRate,
            g.DeclaredForeign, g.DeclaredRupees, g.AssessedRupees,
            g.StockDuties, g.InputSalesTax, g.AdvanceIncomeTax, g.ChargesTotal, g.PaidToCustoms,
            g.DeclaredRupees + g.StockDuties + g.ChargesTotal,
            g.PurchaseInvoiceId,
            g.PurchaseInvoiceId is { } bid ? bills.GetValueOrDefault(bid) : null,
            g.CprNumber,
            g.LetterOfCreditId is { } lid ? lcs.GetValueOrDefault(lid) : null)).ToList());
    }
}
