using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Products;

/// <summary>Import/sync a product list from CSV - adding new codes and updating existing ones.</summary>
public sealed class ImportProductsCommandHandler
    : IRequestHandler<ImportProductsCommand, Result<ProductImportResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly Notifier? _notifier;

    public ImportProductsCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService deviceService, Notifier? notifier = null)
    {
        _notifier = notifier;
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<ProductImportResult>> Handle(
        ImportProductsCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateProduct", "import products");
        if (denied is not null)
            return Result.Failure<ProductImportResult>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<ProductImportResult>(
                "No active company for this account. Please sign in again.");

        // 1) Parse + validate the whole file first - if any row is bad, import nothing.
        var parsed = ProductCsv.Parse(request.CsvContent);
        // Parse errors still return Success, with zero counts and the issues listed, so callers
        // must check the issues as well as the result.
        if (parsed.HasErrors)
            return Result.Success(new ProductImportResult(0, 0, parsed.Issues));

        if (parsed.Rows.Count == 0)
            return Result.Success(new ProductImportResult(
                0, 0, [new ProductImportIssue(0, null, "No product rows were found under the header.")]));

        // 2) Load the existing products whose code appears in the file (one query), matching
        //    case-insensitively the same way the unique index does.
        var codes = parsed.Rows.Select(r => r.Code).ToList();
        var existing = await _context.Products
            .Where(p => p.CompanyId == company.Id && !p.IsDeleted && codes.Contains(p.Code))
            .ToListAsync(cancellationToken);

        // The lookup ignores case, so rows "ab1" and "AB1" resolve to the same product.
        var byCode = existing.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
        var user = _currentUser.Username;
        var created = 0;
        var updated = 0;

        // Master Setup item-approval rule applies to CSV imports too.
        var needsMasterApproval = MasterApprovals.MustWait(
            (await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken)).Features,
            _currentUser.CurrentRole);

        var queued = new List<(string Code, string Name)>();
        foreach (var row in parsed.Rows)
        {
            // Counts are per row, not per product. Two rows with code A1 and no stored A1 give
            // created 1 and updated 1, for one product.
            if (byCode.TryGetValue(row.Code, out var entity))
            {
                // An existing product, or one already added from an earlier row of this file:
                // update it rather than adding a second entity.
                ApplyRow(entity, row, user, isCreate: false);
                updated++;
            }
            else
            {
                entity = new Product(company.Id, row.Code, row.Name, _deviceService.DeviceId, user);
                ApplyRow(entity, row, user, isCreate: true);
                // When the approval rule applies, new items wait (tagged) until they are approved.
                if (needsMasterApproval)
                {
                    entity.SetAwaitingApproval(true, user);
                    queued.Add((row.Code, row.Name));
                }
                _context.Products.Add(entity);
                // The key is the row's own spelling of the code, and the ignore-case lookup makes
                // later rows match it in any case.
                byCode[row.Code] = entity; // two rows sharing a code in the file resolve to one product
                created++;
            }
        }

        // This runs before the single SaveChangesAsync below, so the new products are not yet
        // stored when it is called. When every row is an update, it is still called, with an empty
        // list.
        if (needsMasterApproval)
            await ApprovalAlerts.NewItemsWaitingAsync(
                _context, _notifier, company.Id,
                _currentUser.UserId, _currentUser.FullName ?? user, queued,
                _currentUser.UserId?.ToString() ?? user, cancellationToken);

        // There is one save for every row in the file. Nothing is written before this call.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? user, cancellationToken);

        return Result.Success(new ProductImportResult(created, updated, []));
    }

    /// <summary>
    /// Writes a parsed CSV row onto a product. Columns that are blank in the file leave the
    /// current value alone on an existing product; a new product with a blank optional column
    /// gets the same fallback the add form uses.
    /// </summary>
    private static void ApplyRow(Product entity, ProductCsvRow row, string user, bool isCreate)
    {
        var code = row.Code; // always present
        var name = row.Name;
        // A null barcode from either branch becomes an empty string.
        var barcode = (row.HasBarcode ? row.Barcode : isCreate ? string.Empty : entity.Barcode) ?? string.Empty;
        var description = row.HasDescription ? row.Description : isCreate ? null : entity.Description;
        // When a Has flag is false on an update, the stored value is kept. When the flag is true
        // but the value is null, 0 is written.
        var costPrice = row.HasCostPrice ? row.CostPrice ?? 0m : isCreate ? 0m : entity.CostPrice;
        var salePrice = row.HasSalePrice ? row.SalePrice ?? 0m : isCreate ? 0m : entity.SalePrice;
        var minStock = row.HasMinStock ? row.MinStock ?? 0m : isCreate ? 0m : entity.MinStock;
        var reorderLevel = row.HasReorderLevel ? row.ReorderLevel ?? 0m : isCreate ? 0m : entity.ReorderLevel;
        // On create, a missing Active column leaves the product active.
        var isActive = row.HasActive ? row.IsActive ?? true : isCreate || entity.IsActive;

        entity.UpdateDetails(code, barcode, name, description, null, null,
            unitId: null, costPrice, salePrice, minStock, reorderLevel, isActive, user);

        // The FBR fields are likewise an overlay - blank leaves them as-is, and a blank
        // UoM/scenario on a new row falls back to the same defaults the Add page uses.
        var hs = row.HasHsCode ? row.HsCode : isCreate ? null : entity.HsCode;
        var tax = row.HasTaxRate ? row.TaxRate : isCreate ? "18%" : entity.TaxRate;
        var uom = row.HasUnitOfMeasure ? row.UnitOfMeasure : isCreate ? "Numbers, pieces, units" : entity.UnitOfMeasure;
        // The scenario column is read from and written to SaleType.
        var scenario = row.HasFbrScenario ? row.FbrScenarioId : isCreate ? "SN001" : entity.SaleType;

        entity.UpdateFbrDetails(hs, tax, uom, scenario, user);
    }
}
