/*
 * Cancels a payroll run on the command's behalf, after a permission check and a company-scoped
 * lookup. A draft run is only soft-deleted. Any other run that is not already cancelled goes
 * through three steps: its journal entry is reversed through the accounting service, its salary
 * payments are soft-deleted, and its gratuity postings are removed. The run is then marked
 * cancelled and the changes are saved. The command also supplies approval facts, read from the
 * run, and a posting date.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Cancel a pay run. A draft was never posted — it is simply dropped. A posted
/// run is reversed: its journal entry is reversed (dated <paramref name="Date"/>)
/// and its salary payments removed.
/// </summary>
/// <param name="RunId">The pay run.</param>
/// <param name="Date">The date the reversing entry is posted.</param>
public sealed record CancelPayrollRunCommand(Guid RunId, DateTime Date)
    : IRequest<Result>, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The approval ticket carries the run id and date. Its Lookup reads the run's gross total and
    /// number at approval time rather than holding them in the command.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval =>
        new("payroll", ApprovalAction.Cancel, 0m, "", Date, RunId, null, null, null)
        {
            Lookup = async (db, ct) =>
            {
                var run = await db.PayrollRuns
                    .Where(r => r.Id == RunId)
                    .Select(r => new ApprovalFacts(
                        r.TotalGross,
                        r.Number,
                        null))
                    .FirstOrDefaultAsync(ct);
                // If no run matches the id, the lookup still returns facts, with every value null,
                // rather than null itself.
                return run ?? new ApprovalFacts(null, null, null);
            },
        };

    public DateTime? PostingDate => Date;
}

public sealed class CancelPayrollRunCommandHandler : IRequestHandler<CancelPayrollRunCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public CancelPayrollRunCommandHandler(
        IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(CancelPayrollRunCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "cancel a payroll");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var run = await _db.PayrollRuns
            .FirstOrDefaultAsync(r => r.Id == request.RunId && r.CompanyId == companyId && !r.IsDeleted, ct);
        if (run is null) return Result.Failure("Payroll run not found.");

        // This is the audit identity for every modified row and for the reversing entry. It falls
        // back to the username when there is no user id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // A draft run never reached the books — deleting it is enough.
        if (run.Status == PayrollRunStatus.Draft)
        {
            // A draft is soft-deleted and saved right away. No reversal is posted, and its salary
            // payments and gratuity postings are left untouched.
            run.IsDeleted   = true;
            run.ModifiedOn  = DateTime.UtcNow;
            run.ModifiedBy  = userId;
            await _db.SaveChangesAsync(userId, ct);
            return Result.Success();
        }

        // This check comes after the draft branch, so only runs that are neither draft nor
        // cancelled reach the reversal.
        if (run.Status == PayrollRunStatus.Cancelled)
            return Result.Failure("This payroll is cancelled already.");

        // A run without a journal entry id skips the reversal but is still cancelled and has its
        // payments removed.
        if (run.JournalEntryId is { } entryId)
        {
            var sourceLines = await _db.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == entryId && !l.IsDeleted)
                .ToListAsync(ct);

            // Each line is rebuilt with its credit passed before its debit. A source line with
            // debit 1,000 and credit 0 becomes a request built as (account, 0, 1,000, "Cancelled:
            // ...").
            var reversingLines = sourceLines
                .Select(l => new JournalLineRequest(
                    l.AccountCode, l.CreditAmount, l.DebitAmount,
                    $"Cancelled: {l.Description}"))
                .ToList();

            if (reversingLines.Count > 0)
            {
                // A posting failure returns its message before any payment or run change is
                // staged. If there are no source lines, nothing is posted.
                try
                {
                    await _accounting.PostJournalEntryAsync(
                        companyId: companyId,
                        entryDate: request.Date.Date,
                        type:      JournalEntryType.Manual,
                        description: $"Reversal of payroll {run.Month:MMMM yyyy} ({run.Number}) — cancelled",
                        lines:     reversingLines,
                        source:    Domain.Enums.DocumentReferenceType.PayrollRun,
                        sourceId:  run.Id,
                        reference: run.Number,
                        userId:    userId,
                        cancellationToken: ct);
                }
                catch (Domain.Exceptions.DomainException ex)
                {
                    return Result.Failure(ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    return Result.Failure(ex.Message);
                }
            }
        }

        // Remove the salary-payment rows — they list what was paid out.
        var payments = await _db.SalaryPayments
            .Where(p => p.PayrollRunId == run.Id && !p.IsDeleted)
            .ToListAsync(ct);
        // Payments are soft-deleted in memory and only persist with the save below.
        foreach (var payment in payments)
        {
            payment.IsDeleted  = true;
            payment.ModifiedOn = DateTime.UtcNow;
            payment.ModifiedBy = userId;
        }

        // The benefit accruals this months payroll posted are removed with it.
        await GratuityPosting.RemoveForRunAsync(_db, run.Id, userId, ct);

        // A single save commits the payment soft-deletes and the run's cancelled state together.
        run.MarkCancelled(userId);
        await _db.SaveChangesAsync(userId, ct);

        return Result.Success();
    }
}
