/*
 * Loads the starting quantities for one warehouse and books their value. The handler checks the
 * permission, the active company and the lines, and ensures the default accounts exist. It then
 * validates the optional credit account code. For each line with a positive quantity, it records
 * an OpeningAdjustment movement through the inventory service. When that line has value and the
 * movement returned a ledger entry, it also posts a two-line journal that debits 1104001 and
 * credits the chosen account. Changes are saved once, after the loop.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

//  Opening stock — the day-1 bulk load
//
//  Posted as an `OpeningAdjustment` movement each. The books leg is a single
//  balanced Entry: debit Inventory, credit a chosen contra account.

public record PostOpeningStockCommand(
    Guid WarehouseId, IReadOnlyList<OpeningStockLine> Lines,
    DateTime? Date = null, string? CreditAccountCode = null) : IRequest<Result>, IPostsToBooks, IAllOrNothing, INeedsApproval
{
    /// <summary>
    /// The approval amount sums Quantity × UnitCost over positive-quantity lines only, so lines (5
    /// × 2.00) and (0 × 9.00) give 10.00, while the description still counts every line.
    /// </summary>
    ApprovalTicket? INeedsApproval.Approval => new("opening-stock", ApprovalAction.Post,
        Lines.Where(l => l.Quantity > 0m).Sum(l => l.Quantity * l.UnitCost), $"{Lines.Count} item(s)", Date);

    public DateTime? PostingDate => Date;
}

public sealed class PostOpeningStockCommandHandler : IRequestHandler<PostOpeningStockCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;

    public PostOpeningStockCommandHandler(IApplicationDbContext context, IInventoryService inventory, IAccountingService accounting, ICurrentUserService currentUser, IDateTimeProvider dateTime)
    { _context = context; _inventory = inventory; _accounting = accounting; _currentUser = currentUser; _dateTime = dateTime; }

    public async Task<Result> Handle(PostOpeningStockCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, nameof(Permissions.CanAdjustStock), "post opening stock") is { } denied) return Result.Failure(denied);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure("No active company for this account. Please sign in again.");
        if (request.Lines.Count == 0)
            return Result.Failure("Add at least one product line.");
        // Negative costs are rejected only on lines that will be posted; a row with quantity 0 or
        // less and a negative cost passes, because the loop skips it.
        if (request.Lines.Any(l => l.Quantity > 0m && l.UnitCost < 0m))
            return Result.Failure("A unit cost can't be negative.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // This runs before the credit account lookup, so that lookup can see any accounts this
        // call creates.
        await _accounting.EnsureDefaultAccountsAsync(company.Id, userId, cancellationToken);
        var credit = await OpeningStockBooks.CheckCreditAccountAsync(_context, company.Id, request.CreditAccountCode, cancellationToken);
        if (credit.IsFailure)
            return Result.Failure(credit.Error!);
        // The time of day is dropped, so every movement and journal in this run carries the same
        // calendar date, which defaults to today's local date.
        var openingDate = (request.Date ?? _dateTime.LocalNow).Date;

        foreach (var line in request.Lines)
        {
            if (line.Quantity <= 0m) continue; // skip blank rows

            // The product must belong to the active company and not be soft-deleted. A single
            // missing product returns a failure, and the save at the end is then never reached.
            var product = await _context.Products
                .FirstOrDefaultAsync(p => p.Id == line.ProductId && p.CompanyId == company.Id && !p.IsDeleted, cancellationToken);
            if (product is null)
                return Result.Failure("A product on this list could not be found.");

            var result = await _inventory.RecordMovementAsync(company.Id,
                new StockMovementRequest(line.ProductId, request.WarehouseId,
                    StockTransactionType.OpeningAdjustment, line.Quantity, line.UnitCost,
                    DocumentReferenceType.OpeningBalance, ReferenceNumber: "OPENING", Notes: "Opening stock",
                    Date: openingDate), userId, cancellationToken);

            // A journal is posted only when the line has value and the movement returned a ledger
            // entry id, so a zero-cost line moves stock but books nothing. For example, 4 × 12.50
            // posts a 50.00 debit and a 50.00 credit, linked to that ledger entry.
            var value = line.Quantity * line.UnitCost;
            if (value > 0m && result.LedgerEntryId != Guid.Empty)
            {
                await _accounting.PostJournalEntryAsync(company.Id, openingDate,
                    JournalEntryType.OpeningBalance, "Opening stock " + product.Code + " " + product.Name,
                    [new JournalLineRequest("1104001", value),
                     new JournalLineRequest(credit.Value, 0m, value)],
                    DocumentReferenceType.OpeningBalance, result.LedgerEntryId, "OPENING",
                    userId, cancellationToken);
            }
        }

        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success();
    }
}
