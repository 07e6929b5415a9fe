/*
 * Serves the opening-stock list and defines the edit and delete requests for opening-stock
 * postings. The list handler reads posted rows through OpeningStockBooks, sorts and caps them,
 * then asks OpeningStockBooks.LinesAsync for each row's credit account and joins it back in by row
 * Id. Edit and delete carry approval tickets whose Lookup callbacks fetch what an approver sees.
 */
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using OpeningStockBooks = Lornelor.Application.Features.Inventory.OpeningStockBooks;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// "Opening Stock" on the Inventory page: the posted opening-balance movement lines as
/// rows, capped at <see cref="Limit"/>, for a single warehouse (null = every warehouse).
/// </summary>
public record GetOpeningStockQuery(Guid? WarehouseId = null, int Limit = 500)
    : IRequest<Result<IReadOnlyList<OpeningStockRowDto>>>;

public sealed class GetOpeningStockQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetOpeningStockQuery, Result<IReadOnlyList<OpeningStockRowDto>>>
{
    public async Task<Result<IReadOnlyList<OpeningStockRowDto>>> Handle(GetOpeningStockQuery request, CancellationToken ct)
    {
        // Reads across the full date range, then sorts newest by transaction date, breaking ties
        // by creation time, and caps the result at Limit.
        var rows = (await OpeningStockBooks.ReadAsync(db, ct,
                from: DateTime.MinValue, to: DateTime.MaxValue, request.WarehouseId))
            .OrderByDescending(r => r.TransactionDate).ThenByDescending(r => r.CreatedOn).Take(request.Limit)
            .ToList();
        List<OpeningStockBooks.Line> lines = rows
            .Select(r => new OpeningStockBooks.Line(r.Id, r.ReferenceId, r.TransactionDate, r.CreatedOn))
            .ToList();

        Guid companyId = db.CurrentCompanyId;
        Guid? warehouseId = request.WarehouseId;
        // Credit accounts come back keyed by ledger row Id, built from the same capped rows.
        Dictionary<Guid, (string AccountCode, string AccountName)> credit =
            await OpeningStockBooks.LinesAsync(db, companyId, warehouseId, lines, ct);

        // Line value is rounded to two places with the default to-even mode, e.g. 3 × 2.555 =
        // 7.665 becomes 7.66.
        return Result<IReadOnlyList<OpeningStockRowDto>>.Success(rows.Select(r => new OpeningStockRowDto(
            r.Id, r.TransactionDate, r.ProductId, r.ProductCode!, r.ProductName!, r.WarehouseId, r.WarehouseName,
            r.Quantity, r.UnitCost, Math.Round(r.Quantity * r.UnitCost, 2),
            credit[r.Id].AccountCode, credit[r.Id].AccountName)).ToList());
    }
}

/// <summary>
/// Edit an existing Opening Stock posting; needs approval for the new value.
/// </summary>
public record EditOpeningStockCommand(Guid EntryId, DateTime Date, decimal Quantity, decimal UnitCost, string? CreditAccountCode = null, Guid? WarehouseId = null)
    : IRequest<Result<Guid>>, IPostsToBooks, IAllOrNothing, IAffectsDashboardStats, INeedsApproval
{
    /// <summary>
    /// The approval amount is the new value, quantity times unit cost, not the value currently
    /// stored.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new("opening-stock", ApprovalAction.Update, Quantity * UnitCost, "Change opening stock",
        Date, EntryId)
    { Lookup = async (db, ct) => new ApprovalFacts(null, await OpeningStockEditing.NumberAsync(db, EntryId, ct)) };
    public DateTime? PostingDate => Date;
}

/// <summary>Delete an Opening Stock posting; needs approval for the posting's value.</summary>
public record DeleteOpeningStockCommand(Guid EntryId) : IRequest<Result>, IPostsToBooks, IAllOrNothing, IAffectsDashboardStats, INeedsApproval
{
    /// <summary>
    /// The ticket amount is zero here because Lookup supplies the real value.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new("opening-stock", ApprovalAction.Delete, decimal.Zero, "Delete opening stock",
        TargetId: EntryId)
    { Lookup = async (db, ct) =>
    {
        // Takes the stored entry's value; this is null when no entry has that Id.
        decimal? res = await db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.Id == EntryId).Select(e => (decimal?)(e.Quantity * e.UnitCost)).FirstOrDefaultAsync(ct);
        return new ApprovalFacts(res, await OpeningStockEditing.NumberAsync(db, EntryId, ct));
    } };
    /// <summary>
    /// Unlike edit, delete gives no posting date.
    /// </summary>
    public DateTime? PostingDate => null;
}
