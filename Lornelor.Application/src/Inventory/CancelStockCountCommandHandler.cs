using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Inventory;

public sealed class CancelStockCountCommandHandler
    : IRequestHandler<CancelStockCountCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public CancelStockCountCommandHandler(
        IApplicationDbContext db, IInventoryService inventory,
        IAccountingService accounting, ICurrentUserService currentUser)
    { _db = db; _inventory = inventory; _accounting = accounting; _currentUser = currentUser; }

    public async Task<Result> Handle(CancelStockCountCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanAdjustStock", "cancel a stock count") is { } denial)
            return Result.Failure(denial);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // The company and deleted filters make another tenant's count, or an already removed
        // draft, read as not found.
        var sc = await _db.StockCounts
            .FirstOrDefaultAsync(c => c.Id == request.CountId && c.CompanyId == companyId && !c.IsDeleted, ct);
        if (sc is null) return Result.Failure("Stock count not found.");
        // Falls back to the username when there is no user id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // DRAFT: never posted. Nothing to reverse — remove it cleanly.
        if (sc.Status == StockCountStatus.Draft)
        {
            sc.IsDeleted = true; sc.ModifiedOn = DateTime.UtcNow; sc.ModifiedBy = userId;
            await _db.SaveChangesAsync(userId, ct);
            return Result.Success();
        }

        // Checked only after the draft branch, so a cancelled count is never reversed a second
        // time.
        if (sc.Status == StockCountStatus.Cancelled)
            return Result.Failure("This count is cancelled already.");

        // POSTED: reverse what it posted. A COUNT movement with +Q is reversed
        // by -Q, and a -Q by +Q; the mirrored journal — flipping each line's
        // debit and credit — undoes the shortage/surplus entry.
        try
        {
            var movements = await _db.StockLedgerEntries.AsNoTracking()
                .Where(l => l.CompanyId == companyId && l.ReferenceId == sc.Id
                    && l.ReferenceType == DocumentReferenceType.StockCount && !l.IsDeleted)
                .ToListAsync(ct);
            // Each movement is reversed on the cancellation date. For example, +5 is reversed by
            // Out -5, and -3 by In +3 at its own unit cost. A surplus taken back leaves at the cost
            // the stock gives up now; any difference from what it came in at goes to cost of stock sold.
            var moved = 0m;
            foreach (var m in movements)
            {
                var back = await _inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                    m.ProductId, m.WarehouseId,
                    m.Quantity > 0 ? StockTransactionType.Out : StockTransactionType.In,
                    -m.Quantity, m.UnitCost, DocumentReferenceType.StockCount, sc.Id,
                    sc.DocumentNumber, $"Cancelled stock count {sc.DocumentNumber}", Date: request.Date.Date), userId, ct);
                if (m.Quantity > 0) moved += Math.Round(back.IssueCost, 2) - Math.Round(m.Quantity * m.UnitCost, 2);
            }

            // A posted count without a journal entry only reverses stock.
            if (sc.JournalEntryId is { } entryId)
            {
                var lines = await _db.JournalEntryLines.AsNoTracking()
                    .Where(l => l.JournalEntryId == entryId && !l.IsDeleted).ToListAsync(ct);
                // The reversal is dated at the request date with the time removed. A debit of 200
                // becomes a credit of 200.
                await _accounting.PostJournalEntryAsync(companyId, request.Date.Date,
                    JournalEntryType.Adjustment, $"Reversal of stock count {sc.DocumentNumber}",
                    lines.Select(l => new JournalLineRequest(
                        l.AccountCode, l.CreditAmount, l.DebitAmount, "Cancelled: " + l.Description))
                    .Concat(moved > 0 ? [new("5101005", moved, 0m), new("1104001", 0m, moved)]
                        : moved < 0 ? [new("1104001", -moved, 0m), new("5101005", 0m, -moved)] : []).ToList(),
                    DocumentReferenceType.StockCount, sc.Id, sc.DocumentNumber, userId, ct);
            }
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        { return Result.Failure(ex.Message); }

        // This point is reached only if every reversal succeeded. A caught failure leaves the
        // count posted.
        sc.MarkCancelled(userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
