/*
 * Cancels a Provident Fund payout by posting a mirror-image journal of its entry and soft-deleting
 * the payout row. It checks permission and company, loads the payout for this company, and refuses
 * when its journal belongs to a final settlement. It then reverses the entry's lines, marks the
 * payout deleted and saves. A failed reversal returns before the payout is touched.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

public sealed class CancelProvidentFundPayoutCommandHandler
    : IRequestHandler<CancelProvidentFundPayoutCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public CancelProvidentFundPayoutCommandHandler(
        IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _db = db; _accounting = accounting; _currentUser = currentUser;
    }

    public async Task<Result> Handle(CancelProvidentFundPayoutCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, nameof(Lornelor.Domain.Authorization.AppClaims.CanManageCompany), "cancel a PF payout") is { } deny)
            return Result.Failure(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Scoped to the current company and to live rows, so a second cancel of the same payout
        // gets "not found".
        var payout = await _db.ProvidentFundPayouts
            .FirstOrDefaultAsync(o => o.Id == request.PayoutId && o.CompanyId == companyId && !o.IsDeleted, ct);
        if (payout is null)
            return Result.Failure("PF payout not found.");
        // A payout made in a final settlement shares the settlement's journal; only cancelling
        // the settlement undoes it.
        if (payout.JournalEntryId is { } shared && await _db.JournalEntries.AnyAsync(
                j => j.Id == shared && j.ReferenceType == DocumentReferenceType.FinalSettlement, ct))
            return Result.Failure("This was paid out in a final settlement; cancel the settlement to undo it.");

        // Falls back to the username when there is no user id; the same string signs the reversal,
        // ModifiedBy and the save.
        var userIdStr = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        if (payout.JournalEntryId is { } entryId)
        {
            // Only live lines of the payout's own entry are reversed.
            var origLines = await _db.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == entryId && !l.IsDeleted)
                .ToListAsync(ct);

            // Debit and credit are swapped: a contribution entry of Dr PF 500, Dr PF 300, Cr bank
            // 800 reverses to Cr PF 500, Cr PF 300, Dr bank 800.
            var reverseLines = origLines.Select(l => new JournalLineRequest(
                l.AccountCode,
                l.CreditAmount,
                l.DebitAmount,
                $"Cancelled: {l.Description}")).ToList();

            // With no live lines there is nothing to post, and the payout is still cancelled
            // below.
            if (reverseLines.Count > 0)
            {
                try
                {
                    // The reversal is dated on the cancel date, not the payout date, and refers
                    // back to the payout by id and document number.
                    await _accounting.PostJournalEntryAsync(
                        companyId, request.Date.Date,
                        JournalEntryType.General,
                        $"Reversal of PF payout {payout.DocumentNumber} — {payout.EmployeeName}",
                        reverseLines,
                        DocumentReferenceType.ProvidentFundPayout, payout.Id, payout.DocumentNumber,
                        userId: userIdStr,
                        ct: ct);
                }
                catch (Exception ex) when (ex is DomainException or InvalidOperationException)
                {
                    // Returning here leaves the payout untouched, so a failed reversal never
                    // leaves a cancelled payout whose entry still stands.
                    return Result.Failure(ex.Message);
                }
            }
        }

        // Soft delete only; a payout with no journal entry reaches here directly.
        payout.IsDeleted = true;
        payout.ModifiedOn = DateTime.UtcNow;
        payout.ModifiedBy = userIdStr;

        // The company-level PF cache is intentionally NOT reversed here — see the
        // Cancel Provident Fund Contribution handler for the per-employee-math rationale.

        await _db.SaveChangesAsync(userIdStr, ct);
        return Result.Success();
    }
}
