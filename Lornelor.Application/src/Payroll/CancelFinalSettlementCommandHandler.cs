/*
 * Cancels a company's final settlement after checking the caller's permission and the tenant's
 * company. If the settlement is linked to a journal entry, a mirror-image entry is posted and the
 * provident fund payouts and employee loans tied to that entry are soft-deleted. Gratuity and
 * leave entries created by the settlement are also soft-deleted, the employee is reactivated, and
 * the settlement itself is soft-deleted. All these changes are committed by one save at the end.
 */
using System.Linq.Expressions;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Cancels (soft-deletes) a final settlement, reversing its journal
/// entry and reactivating the employee.</summary>
public sealed class CancelFinalSettlementCommandHandler
    : IRequestHandler<CancelFinalSettlementCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public CancelFinalSettlementCommandHandler(IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(CancelFinalSettlementCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "cancel a final settlement");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var s = await _db.FinalSettlements
            .FirstOrDefaultAsync(f => f.Id == request.SettlementId && f.CompanyId == companyId && !f.IsDeleted, ct);
        if (s is null) return Result.Failure("Final settlement not found.");

        // The user id is preferred, with the username as a fallback; this value is recorded on
        // every change below.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Reverse the journal entry linked to the settlement.
        if (s.JournalEntryId is { } entryId)
        {
            var lines = await _db.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == entryId && !l.IsDeleted)
                .ToListAsync(ct);
            // Each line is rebuilt with its credit and debit amounts swapped in argument order, so
            // every account is moved back by the same amount.
            var reversedLines = lines.Select(l => new JournalLineRequest(
                l.AccountCode, l.CreditAmount, l.DebitAmount, $"Cancelled: {l.Description}")).ToList();

            // With no live lines nothing is posted, but the payouts and loans below are still
            // removed.
            if (reversedLines.Count > 0)
            {
                try
                {
                    await _accounting.PostJournalEntryAsync(
                        companyId,
                        request.Date.Date,
                        Lornelor.Domain.Enums.JournalEntryType.Journal,
                        $"Reversal of final settlement {s.DocumentNumber} — {s.EmployeeName}",
                        reversedLines,
                        Lornelor.Domain.Enums.DocumentReferenceType.FinalSettlement,
                        s.Id,
                        s.DocumentNumber,
                        userId,
                        ct);
                }
                catch (Exception ex) when (ex is DomainException or InvalidOperationException)
                {
                    // Failing here returns before anything is marked deleted or saved.
                    return Result.Failure(ex.Message);
                }
            }

            var payouts = await _db.ProvidentFundPayouts
                .Where(p => p.JournalEntryId == entryId && !p.IsDeleted).ToListAsync(ct);
            foreach (var p in payouts) Remove(p);

            var loans = await _db.EmployeeLoans
                .Where(l => l.JournalEntryId == entryId && !l.IsDeleted).ToListAsync(ct);
            foreach (var l in loans) Remove(l);
        }

        // Soft-delete the settlement and the payroll records it generated.
        void Remove(BaseEntity x) { x.IsDeleted = true; x.ModifiedOn = DateTime.UtcNow; x.ModifiedBy = userId; }

        var gratuities = await _db.GratuityEntries
            .Where(g => g.FinalSettlementId == s.Id && !g.IsDeleted).ToListAsync(ct);
        foreach (var g in gratuities) Remove(g);

        var leave = await _db.LeaveEntries
            .Where(l => l.FinalSettlementId == s.Id && !l.IsDeleted).ToListAsync(ct);
        foreach (var l in leave) Remove(l);

        // The employee lookup has no company or deletion filter; if no employee is found,
        // reactivation is skipped.
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == s.EmployeeId, ct);
        employee?.Reactivate(userId);

        Remove(s);
        // One save commits the soft-deletes and the reactivation together.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
