/*
 * Edits or deletes a single opening-stock ledger line for the active company, with both requests
 * going through one private routine where a null edit means delete. That routine checks
 * permission, the line, its item, the books lock on each affected date, the warehouse and the
 * credit account. It then refuses when the stock left in the original warehouse cannot absorb the
 * removal. If the checks pass, it records the corrected opening, then a negative adjustment for
 * the old line, recomputes the average under average valuation, voids both old rows and saves.
 * Finally it posts the matching journal entries, saves again and writes an audit record with
 * before and after snapshots.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Inventory;

// Changes or deletes ONE opening-stock line through the same disciplines as
// creating one: the books lock, the credit-account checks, the item guard, and
// the negative-stock guard. The stock effect is a reversal (plus, for a change,
// a fresh opening save); the book effect is a reversal of its own (plus, for a
// change, a fresh dated entry). Only Opening ledger rows are picked up, so
// delete/edit cannot touch another module's stock.
public sealed class EditOpeningStockCommandHandler
    : IRequestHandler<EditOpeningStockCommand, Result<Guid>>,
        IRequestHandler<DeleteOpeningStockCommand, Result>
{
    /// <summary>
    /// These collaborators are the handler's only fields, so each call works solely on the entities
    /// it loads itself.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly IInventoryService _inventory;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public EditOpeningStockCommandHandler(
        IApplicationDbContext db,
        IInventoryService inventory,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IAuditService audit
    )
    {
        _db = db;
        _inventory = inventory;
        _accounting = accounting;
        _currentUser = currentUser;
        _audit = audit;
    }

    /// <summary>
    /// A zero or negative quantity and a negative unit cost are rejected before any lookup. A zero
    /// cost passes, and the corrected journal entry is then skipped because its value is zero.
    /// </summary>
    public async Task<Result<Guid>> Handle(
        EditOpeningStockCommand request,
        CancellationToken ct
    )
    {
        if (request.Quantity <= 0)
            return Result.Failure<Guid>(
                "Enter a quantity above zero. To remove the line, delete it instead."
            );
        if (request.UnitCost < 0)
            return Result.Failure<Guid>("The unit cost can't be negative.");

        return await ChangeAsync(request.EntryId, request, ct);
    }

    /// <summary>
    /// Runs the shared routine with no edit and drops the Guid it returns, which for a delete is
    /// Guid.Empty, keeping only success or the error text.
    /// </summary>
    public async Task<Result> Handle(DeleteOpeningStockCommand request, CancellationToken ct)
    {
        var result = await ChangeAsync(request.EntryId, null, ct);
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }

    // The shared change. edit == null means "delete the line".
    private async Task<Result<Guid>> ChangeAsync(
        Guid entryId,
        EditOpeningStockCommand? edit,
        CancellationToken ct
    )
    {
        // The same CanAdjustStock permission gates both paths; only the action wording in the
        // denial differs.
        var deny = PermissionGuard.Deny(
            _currentUser,
            "CanAdjustStock",
            edit is null ? "delete opening stock" : "change opening stock"
        );
        if (deny is not null)
            return Result.Failure<Guid>(deny);

        var company = await CompanyContext.GetActiveCompanyAsync(_db, ct);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        var companyId = company!.Id;

        // Accepts Opening and OpeningAdjustment rows of the active company that are not already
        // voided, so a second delete of the same line finds nothing and gets the refresh message.
        var old = await _db.StockLedgerEntries.FirstOrDefaultAsync(
            e =>
                e.Id == entryId
                && e.CompanyId == companyId
                && !e.IsDeleted
                && (e.TransactionType == StockTransactionType.Opening
                    || e.TransactionType == StockTransactionType.OpeningAdjustment),
            ct
        );
        if (old is null)
            return Result.Failure<Guid>(
                "This opening stock line wasn't found: it may have been changed or deleted already. Refresh the list."
            );

        // The product is loaded without an IsDeleted filter so that a deleted item gets its own
        // message rather than the not-found one.
        var product = await _db.Products.FirstOrDefaultAsync(
            p => p.Id == old.ProductId && p.CompanyId == companyId,
            ct
        );
        if (product is null || product.IsDeleted)
            return Result.Failure<Guid>(
                "The item on this opening stock line has been deleted, so the line can't be changed."
            );

        // Only the calendar day is used for the lock check and for the reversal, so the original
        // entry's time part is dropped.
        var oldDate = old.TransactionDate.Date;

        // The books lock, on BOTH dates if the edit moves the date: nothing may
        // change stock on a day whose accounting is closed.
        var oldLock = await BooksLock.CheckAsync(_db, companyId, oldDate, ct);
        // The old date is checked even for a pure quantity change, because the reversal is booked
        // on that date.
        if (oldLock is not null)
            return Result.Failure<Guid>(
                $"This opening stock is dated {oldDate:dd MMM yyyy}. {oldLock}"
            );

        // On delete, or when the edit gives no date, the new date equals the old one; for a delete
        // the second lock check is skipped entirely.
        var newDate = (edit?.Date ?? oldDate).Date;
        if (edit is not null)
        {
            var newLock = await BooksLock.CheckAsync(_db, companyId, newDate, ct);
            if (newLock is not null)
                return Result.Failure<Guid>(newLock);
        }

        // A null or Guid.Empty warehouse keeps the line in its original warehouse, and existence
        // is checked only when a different warehouse is chosen.
        var warehouseId = edit?.WarehouseId is { } w && w != Guid.Empty ? w : old.WarehouseId;
        if (edit is not null && warehouseId != old.WarehouseId)
        {
            var warehouseExists = await _db.Warehouses.AnyAsync(
                x => x.Id == warehouseId && x.CompanyId == companyId && !x.IsDeleted,
                ct
            );
            if (!warehouseExists)
                return Result.Failure<Guid>("The warehouse chosen wasn't found.");
        }

        // The user id as text identifies the actor in every save and posting, with the username
        // used when there is no id.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        await _accounting.EnsureDefaultAccountsAsync(companyId, by, ct);

        string? counterCode = null;
        if (edit is not null)
        {
            // Only an edit needs a credit account; the returned code is credited by the corrected
            // journal entry.
            var creditOk = await OpeningStockBooks.CheckCreditAccountAsync(
                _db,
                companyId,
                edit.CreditAccountCode,
                ct
            );
            if (creditOk.IsFailure)
                return Result.Failure<Guid>(creditOk.Error);
            counterCode = creditOk.Value;
        }

        var oldCredits = await OpeningStockBooks.CreditAccountsAsync(
            _db,
            companyId,
            [new OpeningStockBooks.Line(old.Id, old.ReferenceId, old.TransactionDate, old.CreatedOn)],
            ct
        );
        // The first tuple element is taken as the account the original entry credited. The
        // reversal debits it, so the books unwind onto that account even if the edit picks
        // another.
        var oldCounterCode = oldCredits[old.Id].Item1;
        var oldQty = old.Quantity;
        var oldCost = old.UnitCost;
        // On delete both figures are zero, which makes selfFreed zero and skips the corrected
        // journal entry.
        var newQty = edit?.Quantity ?? 0m;
        var newCost = edit?.UnitCost ?? 0m;

        // The removal's effect must actually leave: only what is still in the
        // warehouse-of-origin can be taken back. The removal is booked at the
        // ORIGINAL line's valuation, so the books unwind exactly what was
        // booked — no rewording between books and warehouse.
        var options = CompanyOptions.Parse(company.SettingsJson);
        // The query is tracked, so this level stays in the change tracker, and the average-cost
        // step later finds it through Local.
        var stock = await _db.ProductStocks.FirstOrDefaultAsync(
            s =>
                s.CompanyId == companyId
                && s.ProductId == old.ProductId
                && s.WarehouseId == old.WarehouseId
                && !s.IsDeleted,
            ct
        );
        // A missing stock level counts as zero on hand at zero average cost.
        var availableNow = stock?.Quantity ?? 0m;
        var oldAverageCost = stock?.AverageCost ?? 0m;

        // A move back INTO the same warehouse nets off its own reversal.
        var selfFreed = warehouseId == old.WarehouseId ? newQty : 0m;

        // With 4 on hand and an old line of 10, a same-warehouse edit to 7 gives 4 - 10 + 7 = 1
        // and passes, while an edit to 5 gives -1 and fails. For a warehouse move selfFreed is
        // zero, so the whole old quantity must still be there. The check is skipped when the
        // company allows negative stock.
        if (!options.AllowNegativeStock && availableNow - oldQty + selfFreed < 0m)
        {
            var warehouseName = await _db
                .Warehouses.AsNoTracking()
                .Where(x => x.Id == old.WarehouseId)
                .Select(x => x.Name)
                .FirstOrDefaultAsync(ct);
            // With the figures above, gone is 10 - 4 = 6, which the same-warehouse message reports
            // as the lowest acceptable quantity.
            var gone = oldQty - availableNow;
            return Result.Failure<Guid>(
                edit is not null && selfFreed != 0m
                    ? $"The opening quantity can't be less than {gone:0.##}: {gone:0.##} of the {oldQty:0.##} {product.Name} have already been sold or moved out of {warehouseName}."
                    : $"This opening stock can't be {(edit is null ? "deleted" : "moved")}: {gone:0.##} of the {oldQty:0.##} {product.Name} have already been sold or moved out of {warehouseName}. Only what is still in stock can be taken back."
            );
        }

        var averageCosting = company.InventoryValuationMethod == ValuationMethod.Average;
        // Both movements and both journal entries carry the old line's reference number, or
        // "OPENING" when it has none.
        var reference = old.ReferenceNumber ?? "OPENING";
        // Stays Guid.Empty for a delete. On an edit it holds the new ledger row id, which the
        // corrected journal entry, the audit record and the return value point to.
        Guid editSaved = Guid.Empty;

        try
        {
            // STOCK: on a change, book the corrected opening.
            if (edit is not null)
            {
                // The corrected opening is recorded before the reversal. In the same warehouse,
                // the deduction is then taken from a level that already includes the new quantity,
                // the order the guard's availableNow - oldQty + selfFreed assumes.
                var replaced = await _inventory.RecordMovementAsync(
                    companyId,
                    new StockMovementRequest(
                        old.ProductId,
                        warehouseId,
                        StockTransactionType.Opening,
                        newQty,
                        newCost,
                        DocumentReferenceType.Opening,
                        null,
                        reference,
                        "Opening stock (corrected)",
                        null,
                        null,
                        null,
                        null,
                        newDate
                    ),
                    by,
                    ct
                );
                editSaved = replaced.LedgerEntryId;
            }

            // STOCK: take the original effect back out.
            var reversal = await _inventory.RecordMovementAsync(
                companyId,
                new StockMovementRequest(
                    old.ProductId,
                    old.WarehouseId,
                    StockTransactionType.Adjustment,
                    -oldQty,
                    oldCost,
                    DocumentReferenceType.Opening,
                    null,
                    reference,
                    edit is null ? "Opening stock deleted" : "Opening stock corrected: old line taken back",
                    null,
                    null,
                    null,
                    null,
                    oldDate
                ),
                by,
                ct
            );

            // Re-derive the original warehouse's average after the reversal.
            if (averageCosting)
            {
                // Local searches only tracked entities, so no query runs here.
                var level = _db.ProductStocks.Local.FirstOrDefault(s =>
                    s.CompanyId == companyId
                    && s.ProductId == old.ProductId
                    && s.WarehouseId == old.WarehouseId
                    && !s.IsDeleted
                );
                if (level is not null)
                {
                    // Computed from figures read before either movement; the result replaces
                    // whatever average the level now holds. With 10 on hand at 5.00, an old line
                    // of 10 at 5.00, and a same-warehouse edit to 8 at 6.00, total is 50 - 50 + 48
                    // = 48 over 8, an average of 6.00.
                    var total = availableNow * oldAverageCost - oldQty * oldCost + selfFreed * newCost;
                    var quantity = availableNow - oldQty + selfFreed;
                    // When nothing remains, the new unit cost is used if an edit refilled this
                    // warehouse; otherwise the average is left as it is.
                    if (quantity > 0m)
                        level.SetAverageCost(Math.Max(0m, total / quantity), by);
                    else if (selfFreed > 0m)
                        level.SetAverageCost(newCost, by);
                }
            }

            // Void the old line and its reversal row — the effect has been
            // taken back, so neither stays a live line.
            old.IsDeleted = true;
            old.ModifiedBy = by;
            old.ModifiedOn = DateTime.UtcNow;
            // The reversal row is found among tracked entries by the id the movement returned; if
            // it is not tracked, only the old line is voided.
            var reversalRow = _db.StockLedgerEntries.Local.FirstOrDefault(e =>
                e.Id == reversal.LedgerEntryId
            );
            if (reversalRow is not null)
            {
                reversalRow.IsDeleted = true;
                reversalRow.ModifiedBy = by;
                reversalRow.ModifiedOn = DateTime.UtcNow;
            }
            // This first save commits the movements, the voids and the average before any journal
            // entry is posted.
            await _db.SaveChangesAsync(by, ct);

            var subject = $"{product.Code} {product.Name}";

            // BOOKS: take the original entry back out (at the original journal
            // date, booked on the original credit account) ...
            var bookValue = oldQty * oldCost;
            // The reversal debits the old credit account and credits 1104001 for the old line's
            // value; a zero value posts nothing.
            if (bookValue != 0m)
                await _accounting.PostJournalEntryAsync(
                    companyId,
                    oldDate,
                    JournalEntryType.Inventory,
                    edit is null
                        ? $"Opening stock deleted — {subject}"
                        : $"Opening stock changed — {subject}: old line reversed",
                    [
                        new(oldCounterCode, bookValue, 0m),
                        new("1104001", 0m, bookValue),
                    ],
                    DocumentReferenceType.Opening,
                    old.Id,
                    reference,
                    by,
                    ct
                );

            // ... and, on a change, book the corrected one.
            var bookNewValue = newQty * newCost;
            // Mirrors the original booking: 1104001 is debited and the chosen account credited, on
            // the new date and referenced to the new ledger row.
            if (edit is not null && bookNewValue != 0m)
                await _accounting.PostJournalEntryAsync(
                    companyId,
                    newDate,
                    JournalEntryType.Inventory,
                    $"Opening stock {subject}",
                    [
                        new("1104001", bookNewValue, 0m),
                        new(counterCode!, 0m, bookNewValue),
                    ],
                    DocumentReferenceType.Opening,
                    editSaved,
                    reference,
                    by,
                    ct
                );

            await _db.SaveChangesAsync(by, ct);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            // Only these two exception types become a failure result, and no audit is written; any
            // other exception propagates to the caller.
            return Result.Failure<Guid>($"The opening stock was not changed: {ex.Message}");
        }

        // Reached only when everything above succeeded. The before snapshot always describes the
        // old line, while the after snapshot is null for a delete.
        await _audit.LogAsync(
            "Inventory",
            "OpeningStock",
            old.Id,
            edit is null ? AuditAction.Deleted : AuditAction.Updated,
            edit is null
                ? $"Opening stock of {product.Code} {product.Name} deleted ({oldQty:0.##} at {oldCost:N2}, {oldDate:dd MMM yyyy})."
                : $"Opening stock of {product.Code} {product.Name} changed to {newQty:0.##} at {newCost:N2} on {newDate:dd MMM yyyy}, credited to {counterCode}.",
            new
            {
                Date = oldDate,
                Quantity = oldQty,
                UnitCost = oldCost,
                CreditAccount = oldCounterCode,
                WarehouseId = old.WarehouseId,
            },
            edit is null
                ? null
                : new
                {
                    Date = newDate,
                    Quantity = newQty,
                    UnitCost = newCost,
                    CreditAccount = counterCode,
                    WarehouseId = warehouseId,
                    NewLine = editSaved,
                },
            ct
        );

        return Result.Success(editSaved);
    }
}
