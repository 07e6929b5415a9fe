/*
 * Receives goods for a supplier. It checks the user's permission, the active company, that there
 * is at least one line, and that the supplier exists. It then builds the note with one line per
 * input product and records a purchase stock movement for each line. It saves the note, posts one
 * balanced journal entry for the summed line values, links that entry to the note and saves again.
 * Any check failing before the first save returns a failure result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

public sealed class CreateGrnCommandHandler
    : IRequestHandler<CreateGrnCommand, Result<PurchaseDocumentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public CreateGrnCommandHandler(
        IApplicationDbContext context,
        IInventoryService inventory,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IDateTimeProvider dateTime)
    {
        _context = context;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _dateTime = dateTime;
    }

    public async Task<Result<PurchaseDocumentDto>> Handle(
        CreateGrnCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanCreatePurchase", "receive goods");
        if (denied is not null) return Result.Failure<PurchaseDocumentDto>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<PurchaseDocumentDto>("No active company for this account. Please sign in again.");
        if (request.Lines.Count == 0)
            return Result.Failure<PurchaseDocumentDto>("Add at least one line.");

        var supplier = await _context.Suppliers.FirstOrDefaultAsync(
            s => s.Id == request.SupplierId && s.CompanyId == company.Id && !s.IsDeleted,
            cancellationToken);
        if (supplier is null)
            return Result.Failure<PurchaseDocumentDto>("Supplier not found.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Runs once per request, before the journal posting that uses fixed account codes later in
        // this method.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);

        var keep = request.KeepNumber;
        // A requested number is kept only when it is non-empty, MayKeepNumber allows it, and no
        // note of this company already has it. IgnoreQueryFilters makes that check also see rows
        // the usual filters would hide. In any other case, such as an empty KeepNumber, a fresh
        // number is allocated.
        var keepIt = keep is { Length: > 0 } && VoucherApprovals.MayKeepNumber(request);
        if (keepIt)
            keepIt = !await _context.GoodsReceivedNotes.IgnoreQueryFilters()
                .AnyAsync(g => g.CompanyId == company.Id && g.DocumentNumber == keep, cancellationToken);
        var docNo = keepIt
            ? keep!
            : await DocumentNumbers.NextGrnAsync(_context, company.Id, cancellationToken);
        // Any time part of the given date is dropped. Without a date, today's local date is used.
        var date = request.Date?.Date ?? _dateTime.LocalNow.Date;

        var grn = new GoodsReceivedNote(
            company.Id, docNo, request.SupplierId, request.WarehouseId,
            date, request.PurchaseOrderId, _deviceService.DeviceId, userId);

        // Line numbers start at 1 and follow the input order.
        var lineNo = 1;
        var totalValue = 0m;
        foreach (var line in request.Lines)
        {
            var product = await _context.Products.FirstOrDefaultAsync(
                p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted,
                cancellationToken);
            // The lookup is scoped to the company and skips deleted products. A single unknown
            // product fails the whole request.
            if (product is null)
                return Result.Failure<PurchaseDocumentDto>("Product not found.");

            var cfg = new GoodsReceivedNoteLine(
                grn.Id, lineNo++, product.Id, product.Code, product.Name,
                line.Quantity, line.UnitPrice, _deviceService.DeviceId, userId);
            cfg.SetTracking(line.BatchNo, line.ExpiryDate, line.Serials);
            grn.AddLine(cfg);

            // Each line records a Purchase movement with its unit price as unit cost. It carries
            // the batch, expiry and serial list, and references the note's id and number.
            await _inventory.RecordMovementAsync(
                company.Id,
                new StockMovementRequest(
                    ProductId: product.Id,
                    WarehouseId: request.WarehouseId,
                    TransactionType: StockTransactionType.Purchase,
                    Quantity: line.Quantity,
                    UnitCost: line.UnitPrice,
                    ReferenceType: DocumentReferenceType.GoodsReceivedNote,
                    ReferenceId: grn.Id,
                    ReferenceNumber: docNo,
                    BatchNo: line.BatchNo,
                    ExpiryDate: line.ExpiryDate,
                    Serials: line.SerialList, Date: date),
                userId,
                cancellationToken);

            // Each line value is rounded to two decimals before summing, using decimal banker's
            // rounding. For example, 3 × 1.335 = 4.005 rounds to 4.00.
            totalValue += Math.Round(line.Quantity * line.UnitPrice, 2);
        }

        _context.GoodsReceivedNotes.Add(grn);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // The same total is debited to 1104001 and credited to 2101005, so the entry's two sides
        // always balance.
        var entryId = await _accounting.PostJournalEntryAsync(
            company.Id,
            date,
            JournalEntryType.PurchaseInvoice,
            $"GRN {docNo}",
            [
                new JournalLineRequest("1104001", totalValue, 0m),
                new JournalLineRequest("2101005", 0m, totalValue)
            ],
            DocumentReferenceType.GoodsReceivedNote,
            grn.Id,
            docNo,
            userId,
            cancellationToken);
        // Stores the returned entry id on the note. The following save persists that link.
        grn.SetJournalEntry(entryId, userId);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // The reported amount comes from grn.TotalAmount, not from the locally summed totalValue.
        return Result.Success(new PurchaseDocumentDto(
            grn.Id, docNo, "GRN", supplier.Name, grn.TotalAmount, date, grn.Status));
    }
}
