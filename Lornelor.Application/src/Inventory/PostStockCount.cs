/*
 * Posts a draft stock count exactly once. For each counted line it compares the counted quantity
 * with the warehouse's current stock, records an adjustment movement for any difference, and sums
 * the value of shortages and surpluses. Any non-zero total becomes one adjustment journal entry.
 * After that, the count is marked posted with its line snapshot, totals and entry id. Approval is
 * keyed to the combined shortage and surplus value already stored on the count, and a count that
 * is no longer in Draft is refused.
 */
using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Posts a stock count: adjusts stock line by line with `RecordMovementAsync`
/// and journals the shortage and surplus. Once — afterwards the count, like
/// any posted document, is fixed.
/// </summary>
public sealed record PostStockCountCommand(Guid CountId)
    : IRequest<Result<StockCountDto>>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The ticket carries a zero amount. Its Lookup reads the amount from the stored count as
    /// ShortageValue plus SurplusValue, and falls back to all-null facts when no count has that id.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval =>
        new ApprovalTicket("stock-count", ApprovalAction.Post, 0m, "Stock count", null, CountId, null, null, null)
        {
            Lookup = async (db, ct) =>
                await db.StockCounts
                    .Where(c => c.Id == CountId)
                    .Select(c => new ApprovalFacts(c.ShortageValue + c.SurplusValue, c.DocumentNumber, null))
                    .FirstOrDefaultAsync(ct)
                ?? new ApprovalFacts(null, null, null)
        };

    /// <summary>
    /// No explicit posting date is supplied here; the handler posts on the count's own CountDate.
    /// </summary>
    public DateTime? PostingDate => null;
}

public sealed class PostStockCountCommandHandler
    : IRequestHandler<PostStockCountCommand, Result<StockCountDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public PostStockCountCommandHandler(IApplicationDbContext db, IInventoryService inventory,
        IAccountingService accounting, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<StockCountDto>> Handle(PostStockCountCommand request, CancellationToken ct)
    {
        // Checks run in order: permission, tenant, the count exists and is still Draft, then the
        // books lock for CountDate. Any failure returns before stock is read or changed.
        var deny = PermissionGuard.Deny(_currentUser, "CanAdjustStock", "post a stock count");
        if (deny is not null) return Result.Failure<StockCountDto>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<StockCountDto>();

        var sc = await _db.StockCounts.FirstOrDefaultAsync(
            c => c.Id == request.CountId && c.CompanyId == companyId && !c.IsDeleted, ct);
        if (sc is null) return Result.Failure<StockCountDto>("Stock count not found.");
        if (sc.Status != StockCountStatus.Draft)
            return Result.Failure<StockCountDto>("This count is posted already.");
        if (await Accounting.BooksLock.CheckAsync(_db, companyId, sc.CountDate, ct) is { } locked)
            return Result.Failure<StockCountDto>(locked);

        var lines = StockCountStore.Parse(sc.LinesJson);
        // A count whose lines all have a null CountedQuantity (or that has no lines at all) is
        // refused.
        if (lines.All(l => l.CountedQuantity is null))
            return Result.Failure<StockCountDto>("Enter what was counted first.");

        // Falls back to the username when there is no user id; the same string is passed to every
        // call below.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Stock is read where this is, and valued at its average cost.
        var stock = await _db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.WarehouseId == sc.WarehouseId && !s.IsDeleted)
            .ToDictionaryAsync(s => s.ProductId, ct);

        // Lines are copied into posted in their original order, so the serialized snapshot keeps
        // every line.
        decimal shortage = 0, surplus = 0;
        var posted = new List<StockCountLine>();
        try
        {
            foreach (var line in lines)
            {
                var counted = line.CountedQuantity;
                // An uncounted line keeps its stored values and produces no movement or journal
                // amount.
                if (counted is null) { posted.Add(line); continue; }   // not counted, not touched

                // A product with no stock row counts as zero on hand and leaves s null. That null
                // makes unitCost fall back to the line's stored UnitCost, as it also does when
                // AverageCost is zero or less.
                var system = stock.TryGetValue(line.ProductId, out var s) ? s.Quantity : 0m;
                var unitCost = s is not null && s.AverageCost > 0 ? s.AverageCost : line.UnitCost;
                // The snapshot records the system quantity and cost used for this line, even when
                // the difference turns out to be zero.
                var withCost = line with { SystemQuantity = system, UnitCost = unitCost };
                posted.Add(withCost);

                var diff = counted.Value - system;
                if (diff == 0) continue;

                // Quantity is the signed difference, and the transaction type follows its sign.
                // For example, counted 8 against 10 on hand gives -2 and AdjustmentOut.
                var movement = await _inventory.RecordMovementAsync(companyId, new StockMovementRequest(
                    ProductId: line.ProductId, WarehouseId: sc.WarehouseId,
                    TransactionType: diff > 0 ? StockTransactionType.AdjustmentIn : StockTransactionType.AdjustmentOut,
                    Quantity: diff,
                    UnitCost: unitCost,
                    ReferenceType: DocumentReferenceType.StockCount,
                    ReferenceId: sc.Id, ReferenceNumber: sc.DocumentNumber,
                    Notes: $"Stock count {sc.DocumentNumber}", Date: sc.CountDate), userId, ct);

                // A surplus is valued at difference times unit cost, rounded per line: 2 × 3.335
                // gives 6.67. A shortage uses the IssueCost the inventory service reports for the
                // movement.
                if (diff > 0) surplus += Math.Round(diff * unitCost, 2);
                else shortage += Math.Round(movement.IssueCost, 2);
            }
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            // Only domain and invalid-operation errors become a failed result; any other exception
            // propagates.
            return Result.Failure<StockCountDto>(ex.Message);
        }

        Guid? entryId = null;
        // When every difference is zero, no journal is posted and entryId stays null.
        if (shortage > 0 || surplus > 0)
        {
            await _accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);
            var tag = $"Stock count {sc.DocumentNumber}";
            var postings = new List<JournalLineRequest>();
            if (shortage > 0)
            {
                // The shortage and surplus accounts are looked up or created by name and code.
                // Each amount is then posted as a mirror-image pair against account 1104001, so
                // each pair balances.
                var shortageId = await Features.Payroll.PayrollAccounts.EnsureAsync(_db, companyId,
                    "Stock Shortage and Write-offs", "5101", AccountType.Expense, _device.DeviceId, userId, ct);
                postings.Add(new JournalLineRequest(shortageId, shortage, 0, $"Shortage — {tag}"));
                postings.Add(new JournalLineRequest("1104001", 0, shortage, $"Shortage — {tag}"));
            }
            if (surplus > 0)
            {
                var surplusId = await Features.Payroll.PayrollAccounts.EnsureAsync(_db, companyId,
                    "Stock Surplus", "4201", AccountType.Revenue, _device.DeviceId, userId, ct);
                postings.Add(new JournalLineRequest("1104001", surplus, 0, $"Surplus — {tag}"));
                postings.Add(new JournalLineRequest(surplusId, 0, surplus, $"Surplus — {tag}"));
            }
            // Commits whatever is pending in the context before the journal entry is posted.
            await _db.SaveChangesAsync(userId, ct);
            try
            {
                entryId = await _accounting.PostJournalEntryAsync(companyId, sc.CountDate,
                    JournalEntryType.Adjustment, tag, postings,
                    DocumentReferenceType.StockCount, sc.Id, sc.DocumentNumber, userId, ct);
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                return Result.Failure<StockCountDto>(ex.Message);
            }
        }

        // Only this call moves the count out of Draft, which is what makes a second post fail the
        // status check.
        sc.MarkPosted(JsonSerializer.Serialize(posted), shortage, surplus, entryId, userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(await StockCountStore.ToDtoAsync(_db, sc, ct));
    }
}
