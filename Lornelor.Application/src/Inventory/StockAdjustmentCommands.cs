/*
 * Posts a manual stock adjustment for one warehouse and books its value. The handler builds a
 * StockAdjustment document with a generated number. For each non-zero line, it records a movement
 * (AdjustmentIn for positive deltas, AdjustmentOut for negative ones), adds a numbered line to the
 * document and accumulates the increase or decrease value. The document is saved first. Then one
 * journal entry referencing the document is posted with up to four lines, and the document number
 * is returned.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

public record PostStockAdjustmentCommand(
    Guid WarehouseId, IReadOnlyList<AdjustmentLine> Lines, string? Reason = null,
    DateTime? Date = null) : IRequest<Result<string>>, IPostsToBooks, INeedsApproval  // Date = business date; null ⇒ now
{
    /// <summary>
    /// The approval value uses the absolute delta times the entered unit cost, so increases and
    /// decreases both add: +3 and −2 at 10.00 give 50.00. A given reason replaces the item count as
    /// the description.
    /// </summary>
    ApprovalTicket? INeedsApproval.Approval => new("stock-adjustment", ApprovalAction.Post,
        Lines.Sum(l => Math.Abs(l.QuantityDelta) * l.UnitCost), Reason ?? $"{Lines.Count} item(s)", Date);

    public DateTime? PostingDate => Date;
}

public sealed class PostStockAdjustmentCommandHandler : IRequestHandler<PostStockAdjustmentCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public PostStockAdjustmentCommandHandler(IApplicationDbContext context, IInventoryService inventory, IAccountingService accounting,
        ICurrentUserService currentUser, IDeviceService deviceService, IDateTimeProvider dateTime)
    { _context = context; _inventory = inventory; _accounting = accounting; _currentUser = currentUser; _deviceService = deviceService; _dateTime = dateTime; }

    public async Task<Result<string>> Handle(PostStockAdjustmentCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, nameof(Permissions.CanAdjustStock), "adjust stock") is { } denied) return Result.Failure<string>(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<string>("No active company for this account. Please sign in again.");
        if (request.Lines.Count == 0) return Result.Failure<string>("Add at least one line.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The number is ADJ-, the local date as yyyyMMdd, a dash and the first four hex characters
        // of a new GUID in upper case. The date part comes from LocalNow rather than the business
        // date, so a back-dated adjustment carries the posting day in its number.
        var docNo = $"ADJ-{_dateTime.LocalNow:yyyyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant()}";
        var date = (request.Date ?? _dateTime.LocalNow).Date;

        var adjustment = new StockAdjustment(company.Id, docNo, request.WarehouseId, date,
            request.Reason, _deviceService.DeviceId, userId);

        decimal increaseValue = 0m, decreaseValue = 0m;
        // Lines are numbered from 1 over non-zero rows only, because skipped rows never reach the
        // increment.
        int lineNo = 1;
        foreach (var line in request.Lines)
        {
            if (line.QuantityDelta == 0m) continue;

            var type = line.QuantityDelta > 0
                ? StockTransactionType.AdjustmentIn
                : StockTransactionType.AdjustmentOut;

            // The signed delta is passed through as is; the movement type chosen above carries the
            // direction alongside it.
            var result = await _inventory.RecordMovementAsync(company.Id,
                new StockMovementRequest(line.ProductId, request.WarehouseId, type,
                    line.QuantityDelta, line.UnitCost,
                    DocumentReferenceType.StockAdjustment, adjustment.Id, docNo, request.Reason, Date: date),
                userId, cancellationToken);

            adjustment.AddLine(new StockAdjustmentLine(adjustment.Id, lineNo++,
                line.ProductId, line.QuantityDelta, line.UnitCost, _deviceService.DeviceId, userId));

            // Increases are valued at the entered cost, rounded per line to two decimals with the
            // default to-even rule, so +3 × 1.335 = 4.005 adds 4.00. Decreases instead use the
            // IssueCost returned by the inventory service, so the entered UnitCost does not price
            // outgoing stock in the books.
            if (line.QuantityDelta > 0) increaseValue += Math.Round(line.QuantityDelta * line.UnitCost, 2);
            else decreaseValue += Math.Round(result.IssueCost, 2);
        }

        // The document and its lines are saved before any journal is posted, and they persist even
        // when both totals are zero and no journal follows.
        _context.StockAdjustments.Add(adjustment);
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Increases and decreases go in as separate balanced pairs in one entry rather than being
        // netted: 40.00 in and 15.00 out give four lines with 55.00 debit and 55.00 credit.
        if (increaseValue > 0m || decreaseValue > 0m)
        {
            var journalLines = new List<JournalLineRequest>();
            if (increaseValue > 0m)
            {
                journalLines.Add(new JournalLineRequest("1104001", increaseValue));
                journalLines.Add(new JournalLineRequest("3101001", 0m, increaseValue));
            }
            if (decreaseValue > 0m)
            {
                journalLines.Add(new JournalLineRequest("5101005", decreaseValue));
                journalLines.Add(new JournalLineRequest("1104001", 0m, decreaseValue));
            }
            // The journal carries the business date and links back to the adjustment by its id and
            // document number.
            await _accounting.PostJournalEntryAsync(company.Id, date, JournalEntryType.StockAdjustment,
                "Stock adjustment " + docNo, journalLines, DocumentReferenceType.StockAdjustment, adjustment.Id, docNo,
                userId, cancellationToken);
        }
        return Result.Success(docNo);
    }
}
