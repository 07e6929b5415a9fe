using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// One GD in full for re-opening: the GD and its lines/levies/charges as the
/// posting inputs they were entered as (so the page can refill every field
/// and re-derive the exact same costing), plus the stage and the payment
/// state of the GD's bill.
/// </summary>
public sealed record GetImportGdQuery(Guid Id) : IRequest<Result<ImportGdDetailDto>>;

/// <summary>The whole GD for editing.</summary>
/// <param name="PaidAmount">
/// What has been paid against the GD's bill so far.
/// </param>
public sealed record ImportGdDetailDto(
    Guid Id,
    ImportGdStatus Status,
    string? DocumentNumber,
    decimal PaidAmount,
    ImportGdInput Input,
    ImportGdCostingDto Costing,
    string? CancelReason);

public sealed class GetImportGdQueryHandler : IRequestHandler<GetImportGdQuery, Result<ImportGdDetailDto>>
{
    private readonly IApplicationDbContext _db;
    public GetImportGdQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<ImportGdDetailDto>> Handle(GetImportGdQuery request, CancellationToken ct)
    {
        // Without a company in scope nothing is queried at all.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ImportGdDetailDto>();

        // Read-only load; the child collections come back with their soft-deleted rows too, so
        // each one is filtered again below.
        var gd = await _db.ImportGds.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Levies)
            .Include(x => x.Charges)
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == companyId && !x.IsDeleted, ct);
        // A GD that is deleted or belongs to another company gets the same failure as one that
        // does not exist.
        if (gd is null) return Result.Failure<ImportGdDetailDto>("GD not found.");

        // Lines are returned in entry order so the form rows and the costing line up the same way
        // each time.
        var lines = gd.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).ToList();
        // Both levy layers and the per-code treatments are drawn from this one filtered list, so a
        // deleted levy affects none of them.
        var levies = gd.Levies.Where(l => !l.IsDeleted).ToList();

        var input = new ImportGdInput(
            gd.GdNumber,
            gd.GdDate,
            gd.SupplierId,
            gd.Currency,
            gd.ExchangeRate,
            lines.Select(l => new ImportGdLineInput(
                l.ProductId,
                l.Quantity,
                l.DeclaredUnitPriceForeign,
                levies.Where(v => v.ImportGdLineId == l.Id)
                      .Select(v => new ImportGdLevyInput(v.Code, v.RatePercent, v.Amount)).ToList(),
                l.HsCode,
                l.Description,
                l.Unit,
                l.WeightKg,
                l.DeclaredForeign,
                l.AssessedUnitPriceForeign,
                l.AssessedRupees,
                l.SroText,
                l.BatchNo,
                l.MfgDate,
                l.ExpiryDate)).ToList(),
            gd.DutiesPaidFromAccountCode,
            // The GD-wide layer only — per-line taxes were handed down already.
            levies.Where(v => v.ImportGdLineId == null)
                  .Select(v => new ImportGdLevyInput(v.Code, v.RatePercent, v.Amount)).ToList(),
            gd.Charges.Where(c => !c.IsDeleted)
                      .Select(c => new ImportGdChargeInput(c.Description, c.Amount, c.CreditAccountCode, c.Spread, c.Reference)).ToList(),
            gd.WarehouseId,
            gd.LetterOfCreditId,
            gd.DeliveryTerms,
            gd.IgmNumber,
            gd.IndexNumber,
            gd.BlAwbNumber,
            gd.BlAwbDate,
            gd.VesselFlight,
            gd.PortOfShipment,
            gd.CustomsOffice,
            gd.ClearingAgent,
            gd.CprNumber,
            gd.CprDate,
            gd.FinancialInstrumentNumber,
            gd.SupplierInvoiceNumber,
            gd.SupplierInvoiceDate,
            gd.CustomsRemarks,
            gd.Notes);

        // The per-code treatment is taken from what was stored on this GD's
        // levies, so re-deriving the figures agrees with what was posted.
        var treatments = levies
            .GroupBy(v => v.Code)
            .ToDictionary(v => v.Key, v => new ImportLevyType { Code = v.Key, Treatment = v.First().Treatment },
                StringComparer.OrdinalIgnoreCase);
        var result = ImportGdCosting.Compute(input, treatments);

        // The GD's bill, if one exists: its number and what has been paid on it.
        var bill = gd.PurchaseInvoiceId is { } billId
            ? await _db.PurchaseInvoices.AsNoTracking().IgnoreQueryFilters()
                .Where(b => b.Id == billId && b.CompanyId == companyId)
                .Select(b => new { b.DocumentNumber, b.PaidAmount })
                .FirstOrDefaultAsync(ct)
            : null;

        // This runs only after the bill query has finished, so the two never use the context at
        // the same time.
        var costing = await ImportGdCosting.ToDtoAsync(_db, companyId, input, result, ct);
        // With no linked bill, or none found for this company, the number is null and the paid
        // amount is 0.
        return Result.Success(new ImportGdDetailDto(gd.Id, gd.Status, bill?.DocumentNumber, bill?.PaidAmount ?? 0m, input, costing, gd.CancelReason));
    }
}
