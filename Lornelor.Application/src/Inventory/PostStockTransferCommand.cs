/*
 * Handles a stock transfer between two warehouses. The command carries the lines and feeds an
 * approval ticket whose value is looked up from product cost prices. The handler checks the
 * permission, the active company and that the two warehouses differ before creating anything. For
 * each line with a positive quantity, it records an outbound movement at the source and then an
 * inbound movement at the destination, and adds a numbered transfer line. Finally it adds the
 * transfer, saves once and returns the generated document number.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

public record PostStockTransferCommand(
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    IReadOnlyList<TransferLine> Lines,
    string? Notes = null,
    DateTime? Date = null) : IRequest<Result<string>>, Features.Vouchers.INeedsApproval, IPostsToBooks
{
    // Document date passes straight through as this doc's accounting date.
    public DateTime? PostingDate => Date;

    /// <summary>
    /// The ticket's own Amount stays zero, so any value comes from Lookup. For example, a product
    /// costing 2.50 that appears on two lines of 4 and 6 gives 2.50 × 10 = 25.
    /// </summary>
    Features.Vouchers.ApprovalTicket Features.Vouchers.INeedsApproval.Approval => new(
        Document: "stock-transfer",
        Action: ApprovalAction.Submit,
        Amount: decimal.Zero,
        Description: Notes ?? $"{Lines.Count} item(s)",
        Date: Date)
    {
        Lookup = async (db, ct) =>
        {
            // Only Id and CostPrice are loaded. A line whose product has no row here adds nothing
            // to the sum.
            var prices = await db.Products.Where(p => Lines.Select(l => l.ProductId).Contains(p.Id))
                .Select(p => new { p.Id, p.CostPrice }).ToListAsync(ct);
            return new Features.Vouchers.ApprovalFacts(
                prices.Sum(p => p.CostPrice * Lines.Where(l => l.ProductId == p.Id).Sum(l => l.Quantity)), null, null);
        }
    };
}

public sealed class PostStockTransferCommandHandler : IRequestHandler<PostStockTransferCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;
    private readonly IDateTimeProvider _dateTime;

    public PostStockTransferCommandHandler(
        IApplicationDbContext context, IInventoryService inventory,
        ICurrentUserService currentUser, IDeviceService deviceService, IDateTimeProvider dateTime)
    {
        _context = context; _inventory = inventory; _currentUser = currentUser;
        _deviceService = deviceService; _dateTime = dateTime;
    }

    public async Task<Result<string>> Handle(PostStockTransferCommand request, CancellationToken cancellationToken)
    {
        // The permission is checked before any database read. A denial returns its message as the
        // failure.
        if (PermissionGuard.Deny(_currentUser, "CanTransferStock", "transfer stock") is { } denied) return Result.Failure<string>(denied);
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null) return Result.Failure<string>("No active company for this account. Please sign in again.");

        if (request.FromWarehouseId == request.ToWarehouseId)
            return Result.Failure<string>("Source and destination warehouses must differ.");

        // Falls back to Username when there is no UserId.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // The date part comes from LocalNow, not from request.Date. The suffix is the first four
        // hex characters of a new Guid, uppercased.
        var docNo = $"TRF-{_dateTime.LocalNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpperInvariant()}";
        // Any time of day is dropped. Without a date, today's local date is used.
        var date = request.Date?.Date ?? _dateTime.LocalNow.Date;
        var transfer = new StockTransfer(company.Id, docNo, request.FromWarehouseId, request.ToWarehouseId,
                                         date, request.Notes, _deviceService.DeviceId, userId);
        // Numbers advance only for kept lines, so skipped lines leave no gaps.
        var lineNo = 1;
        foreach (var line in request.Lines)
        {
            // Zero or negative quantities produce no movements and no line. If every line is
            // skipped, a transfer with no lines is still saved.
            if (line.Quantity <= 0) continue;
            // Move at the source's average cost so the destination's cost is consistent.
            var sourceCost = (await _context.ProductStocks.FirstOrDefaultAsync(
                    s => s.ProductId == line.ProductId && s.WarehouseId == request.FromWarehouseId && !s.IsDeleted,
                    cancellationToken))?.AverageCost ?? 0m;
            // The outbound quantity is negated. A missing source stock row means a cost of 0.
            var issue = await _inventory.RecordMovementAsync(company.Id, new StockMovementRequest(
                line.ProductId, request.FromWarehouseId, StockTransactionType.TransferOut, -line.Quantity, sourceCost,
                DocumentReferenceType.StockTransfer, transfer.Id, docNo, request.Notes, null, null, null, null, date), userId, cancellationToken);
            // The destination is valued at the issued cost (issue.IssueCost ÷ quantity).
            await _inventory.RecordMovementAsync(company.Id, new StockMovementRequest(
                line.ProductId, request.ToWarehouseId, StockTransactionType.TransferIn, line.Quantity,
                Math.Round(issue.IssueCost / line.Quantity, 4),
                DocumentReferenceType.StockTransfer, transfer.Id, docNo, request.Notes, null, null, null, null, date), userId, cancellationToken);
            // The line is added only after both movements are recorded. Because Quantity is
            // positive, the earlier division by it is never by zero.
            transfer.AddLine(new StockTransferLine(transfer.Id, lineNo++, line.ProductId, line.Quantity, _deviceService.DeviceId, userId));
        }
        // Everything is saved in a single SaveChanges call at the end.
        _context.StockTransfers.Add(transfer);
        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success(docNo);
    }
}
