/*
 * Creates one product for the signed-in user's active company and can also book its opening stock.
 * The handler first checks the user's permission, then loads the company and its feature options.
 * It validates the HS code, the opening quantity, cost and warehouse, and the item code, and
 * rejects a code already in use. It then builds the product, may mark it as awaiting approval and
 * alert the verifiers, and fits its unit to an FBR unit before saving. When there is opening
 * stock, it records a purchase movement, saves again, and posts a matching stock journal entry
 * when the value is positive.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Products;

public sealed class CreateProductCommandHandler : IRequestHandler<CreateProductCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly IDateTimeProvider _dateTime;
    /// <summary>
    /// These three services are optional and stay null when not supplied; the unit correction and
    /// approval alert receive them as they are.
    /// </summary>
    private readonly Lornelor.Application.Features.Fbr.IFbrHsUnits? _hsUnits;
    private readonly Lornelor.Application.Common.Interfaces.ISettingsService? _settings;
    private readonly Lornelor.Application.Features.Verification.Notifier? _notifier;

    public CreateProductCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IInventoryService inventory,
        IAccountingService accounting,
        IDateTimeProvider dateTime,
        Lornelor.Application.Features.Fbr.IFbrHsUnits? hsUnits = null,
        Lornelor.Application.Common.Interfaces.ISettingsService? settings = null,
        Lornelor.Application.Features.Verification.Notifier? notifier = null)
    {
        _notifier = notifier;
        _hsUnits = hsUnits;
        _settings = settings;
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _inventory = inventory;
        _accounting = accounting;
        _dateTime = dateTime;
    }

    public async Task<Result<Guid>> Handle(CreateProductCommand request, CancellationToken cancellationToken)
    {
        // A non-null message means the user lacks the permission, and the handler stops before any
        // database read.
        var denied = Lornelor.Application.Common.PermissionGuard.Deny(_currentUser, "CanCreateProduct", "add products");
        if (denied is not null) return Result.Failure<Guid>(denied);
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null) return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        // The feature flags are loaded once and drive three later rules: the HS code requirement,
        // automatic item codes and the approval wait.
        Lornelor.Application.Features.Company.FeatureOptions features =
            (await Lornelor.Application.Features.Company.CompanyOptions.LoadAsync(_context, company.Id, cancellationToken)).Features;

        // The HS code is required only for a non-service item when FBR integration is on, so a
        // service item or a company without the integration may leave it blank.
        if (!request.IsService && string.IsNullOrWhiteSpace(request.HsCode) && features.FbrIntegration)
            return Result.Failure<Guid>("HS code is required.");
        // A missing opening quantity counts as zero, which means no opening stock is posted.
        var openingQty = request.OpeningQuantity ?? 0m;
        if (openingQty < 0) return Result.Failure<Guid>("Opening quantity cannot be negative.");
        // The cost falls back to the item's cost price, so with OpeningUnitCost null and CostPrice
        // 120 each opening unit costs 120; the negative check applies only when there is stock to
        // post.
        var openingUnitCost = request.OpeningUnitCost ?? request.CostPrice;
        if (openingQty > 0 && openingUnitCost < 0) return Result.Failure<Guid>("Opening unit cost cannot be negative.");
        Warehouse? openingWarehouse = null;
        if (openingQty > 0)
        {
            // A given warehouse must belong to this company and not be deleted, and Guid.Empty
            // counts as not given, so the company default is used.
            if (request.OpeningWarehouseId is { } warehouseId && warehouseId != Guid.Empty)
                openingWarehouse = await _context.Warehouses.FirstOrDefaultAsync(
                    w => w.Id == warehouseId && w.CompanyId == company.Id && !w.IsDeleted, cancellationToken);
            else
                openingWarehouse = await CompanyContext.GetDefaultWarehouseAsync(_context, company.Id, cancellationToken);

            // A foreign or deleted warehouse id and a company with no default warehouse both end
            // here with the same message.
            if (openingWarehouse == null) return Result.Failure<Guid>("Select a warehouse to post opening stock.");
        }

        // Item code — manual entry only by default. Auto-numbering is an optional
        // company setting (Company Settings -> Stock -> Automatic item codes).
        if (string.IsNullOrWhiteSpace(request.Code) && !features.AutoItemCodes)
            return Result.Failure<Guid>("Type a code for the item. (Automatic item codes are switched off in Company Settings › Stock.)");

        // Generate a unique sequence code if caller did not supply one.
        var code = string.IsNullOrWhiteSpace(request.Code)
            ? await ProductCodes.NextAsync(_context, company.Id, cancellationToken)
            : request.Code.Trim().ToUpperInvariant();

        // Check for duplicate product code in the same company (fast path; race
        // loser is caught by the SaveChanges catch below).
        var exists = await _context.Products
            .AnyAsync(p => p.CompanyId == company.Id && p.Code == code && !p.IsDeleted, cancellationToken);
        // A typed code is trimmed and upper-cased before this check, so " ab-1 " is checked and
        // stored as "AB-1".
        if (exists) return Result.Failure<Guid>("Product code already exists for this company.");

        // Audit string for the whole transaction: the user id when known,
        // otherwise the username.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The code goes to the constructor and again to UpdateDetails below, so both receive the
        // same normalised value.
        var product = new Product(company.Id, code, request.Name, _deviceService.DeviceId, _currentUser.Username);
        product.UpdateDetails(code, request.Barcode, request.Name, request.Description,
            request.CategoryId, request.BrandId, request.UnitId,
            request.CostPrice, request.SalePrice, request.MinStock, request.ReorderLevel,
            isActive: true,  // callers can't set inactive on create; use UpdateCommand to deactivate
            _currentUser.Username);

        product.UpdateFbrDetails(request.HsCode, request.TaxRate, request.UnitOfMeasure, request.SaleType, _currentUser.Username);
        product.UpdateSroDetails(request.SroScheduleNo, request.SroItemSerialNo, _currentUser.Username);
        product.UpdateRetailPrice(request.RetailPrice, _currentUser.Username);
        // Service items are flagged as such.
        if (request.IsService)
            product.SetItemDetails(true, null, 0m, _currentUser.Username);

        // Maker-checker: new items wait for approval before they can be sold
        // when the setting is on and this user isn't exempt.
        if (MasterApprovals.MustWait(features, _currentUser.CurrentRole))
        {
            // The flag is set before the save, so the item is stored already waiting; the
            // verifiers are alerted with the item's code and name before the product itself is
            // saved.
            product.SetAwaitingApproval(true, _currentUser.Username);
            // Tell the verifiers so nothing goes unnoticed.
            await Lornelor.Application.Features.Verification.ApprovalAlerts.NewItemsWaitingAsync(
                _context, _notifier, product.CompanyId, _currentUser.UserId,
                _currentUser.FullName ?? _currentUser.Username,
                new[] { (product.Code, product.Name) }, userId, cancellationToken);
        }

        // Snap the item to one of FBR's units of measure unless the unit is explicitly kept.
        if (!request.KeepUnit)
            await Lornelor.Application.Features.Fbr.FbrItemUnits.CorrectAsync(
                product, _context, _hsUnits, _settings, _currentUser.Username, cancellationToken, mayAskFbr: true);

        _context.Products.Add(product);

        // Any DbUpdateException from this save is reported as a duplicate code, and nothing after
        // it runs.
        try
        {
            // The item is saved before the opening stock steps. The command is all or nothing, so
            // a later failure there takes this save back too.
            await _context.SaveChangesAsync(userId, cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Race: another transaction inserted the same code between our Any() check
            // and SaveChanges.
            return Result.Failure<Guid>("Product code already exists for this company.");
        }

        // openingWarehouse is always set when the quantity is positive because of the earlier
        // check; testing it again also satisfies the nullable analysis.
        if (openingQty > 0 && openingWarehouse is not null)
        {
            var unitCost = openingUnitCost;
            // The opening date is the date of the first element returned for the period that
            // contains today's local date.
            var period = await Accounting.AccountingPeriod.CurrentAsync(_context, company.Id, _dateTime.LocalNow.Date, cancellationToken);
            var openingDate = period.Item1.Date;   // stock movements are date-only
            // A non-null result means the books are locked for that date, so the movement and
            // journal move to today's date instead.
            if (await Accounting.BooksLock.CheckAsync(_context, company.Id, openingDate, cancellationToken) is not null)
                openingDate = _dateTime.LocalNow.Date;

            // Opening stock is booked as a purchase with no source document; the product's own id
            // and code serve as the reference, and the four unnamed nulls are positional fields
            // before the date.
            await _inventory.RecordMovementAsync(
                companyId: company.Id,
                request: new StockMovementRequest(
                    ProductId: product.Id,
                    WarehouseId: openingWarehouse.Id,
                    TransactionType: StockTransactionType.Purchase,
                    Quantity: openingQty,
                    UnitCost: unitCost,
                    ReferenceType: DocumentReferenceType.None,
                    ReferenceId: product.Id,
                    ReferenceNumber: product.Code,
                    Notes: "Opening stock on product create",
                    null,
                    null,
                    null,
                    null,
                    openingDate),
                userId: userId,
                cancellationToken: cancellationToken);
            // The movement is saved before any journal entry is posted.
            await _context.SaveChangesAsync(userId, cancellationToken);

            // For example, 10 units at 25.50 give 255.00; a zero cost gives zero value, so stock
            // is added but no journal entry is posted.
            var totalValue = openingQty * unitCost;
            if (totalValue > 0)
            {
                // The default accounts are made sure to exist before the entry posts lines to the
                // two account codes below.
                await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);
                // One line holds the total in the first amount column and the other in the second,
                // so the entry balances.
                await _accounting.PostJournalEntryAsync(
                    companyId: company.Id,
                    entryDate: openingDate,
                    entryType: JournalEntryType.Stock,
                    description: $"Opening stock {product.Code}",
                    lines:
                    [
                        new JournalLineRequest("1104001", totalValue, 0),
                        new JournalLineRequest("3101005", 0, totalValue)
                    ],
                    referenceType: DocumentReferenceType.None,
                    referenceId: product.Id,
                    referenceNumber: product.Code,
                    userId: userId,
                    cancellationToken: cancellationToken);
            }
        }

        // The result is the new product's id, whether or not opening stock was posted.
        return Result.Success(product.Id);
    }
}
