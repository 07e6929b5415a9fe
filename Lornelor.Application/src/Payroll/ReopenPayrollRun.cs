/*
 * Re-opens a posted payroll run for editing, after a permission check and a company-scoped lookup.
 * Any journal entry the run posted is reversed, its salary payments are soft-deleted, and its
 * gratuity postings are removed. The run is then put back with Reopen and saved. Last, the run
 * lines are recomputed from the stored line inputs, and the run is returned as a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Put a posted pay run back to editable Draft. Re-opening cannot be a plain
/// status flip or overwrite of the books: this command reverses the original
/// posting, removes the salary payments and benefit accruals of the run, and
/// the run can then be altered and re-posted.
/// </summary>
/// <param name="RunId">The pay run.</param>
/// <param name="Date">The date the reversing entry is posted.</param>
public sealed record ReopenPayrollRunCommand(Guid RunId, DateTime Date)
    : IRequest<Result<PayrollRunDto>>, IPostsToBooks, IAffectsDashboardStats
{
    public DateTime? PostingDate => Date;
}

public sealed class ReopenPayrollRunCommandHandler : IRequestHandler<ReopenPayrollRunCommand, Result<PayrollRunDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;

    public ReopenPayrollRunCommandHandler(
        IApplicationDbContext db, IAccountingService accounting, ICurrentUserService currentUser)
    {
        _db = db;
        _accounting = accounting;
        _currentUser = currentUser;
    }

    public async Task<Result<PayrollRunDto>> Handle(ReopenPayrollRunCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "edit a posted payroll");
        if (denied is not null) return Result.Failure<PayrollRunDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<PayrollRunDto>();

        var run = await _db.PayrollRuns
            .FirstOrDefaultAsync(r => r.Id == request.RunId && r.CompanyId == companyId && !r.IsDeleted, ct);
        if (run is null) return Result.Failure<PayrollRunDto>("Payroll run not found.");

        // Only Posted passes this check. Draft and Cancelled runs are both rejected with the same
        // message.
        if (run.Status != PayrollRunStatus.Posted)
            return Result.Failure<PayrollRunDto>("Only a posted payroll can be re-opened; a draft is already editable.");

        // This falls back to the username when the current user has no id, and it is stamped on
        // every row changed below.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // If the run has no journal entry id, no reversal is posted, but payments and gratuity
        // postings are still cleared.
        if (run.JournalEntryId is { } entryId)
        {
            var sourceLines = await _db.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntryId == entryId && !l.IsDeleted)
                .ToListAsync(ct);

            // Credit and debit are passed in swapped order. A line with debit 0 and credit 750
            // becomes a request built as (account, 750, 0, "Re-opened: ...").
            var reversingLines = sourceLines
                .Select(l => new JournalLineRequest(
                    l.AccountCode, l.CreditAmount, l.DebitAmount,
                    $"Re-opened: {l.Description}"))
                .ToList();

            if (reversingLines.Count > 0)
            {
                // The entry is dated at the request date's midnight. A failure from the accounting
                // service returns its message before the run or payments are changed here.
                try
                {
                    await _accounting.PostJournalEntryAsync(
                        companyId: companyId,
                        entryDate: request.Date.Date,
                        type:      JournalEntryType.Manual,
                        description: $"Re-opened payroll {run.Month:MMMM yyyy} ({run.Number}) for editing",
                        lines:     reversingLines,
                        source:    Domain.Enums.DocumentReferenceType.PayrollRun,
                        sourceId:  run.Id,
                        reference: run.Number,
                        userId:    userId,
                        cancellationToken: ct);
                }
                catch (Domain.Exceptions.DomainException ex)
                {
                    return Result.Failure<PayrollRunDto>(ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    return Result.Failure<PayrollRunDto>(ex.Message);
                }
            }
        }

        // The paid-out history (if any) lists what was paid; re-opening clears it.
        var payments = await _db.SalaryPayments
            .Where(p => p.PayrollRunId == run.Id && !p.IsDeleted)
            .ToListAsync(ct);
        // These soft-deletes are tracked only and persist with the save below.
        foreach (var payment in payments)
        {
            payment.IsDeleted  = true;
            payment.ModifiedOn = DateTime.UtcNow;
            payment.ModifiedBy = userId;
        }

        // The benefit accruals this months payroll posted are removed with it.
        await GratuityPosting.RemoveForRunAsync(_db, run.Id, userId, ct);

        // The run must be saved in its reopened state before the lines are recomputed below.
        run.Reopen(userId);
        await _db.SaveChangesAsync(userId, ct);

        // The lines are recomputed from the inputs stored in the run's lines JSON, for the run's
        // month, rather than taken from the posted figures.
        var lines = await PayrollRunStore.WorkAsync(
            _db, companyId, run.Month, PayrollRunStore.Parse(run.LinesJson).Select(l => l.Input).ToList(), ct);

        return Result.Success(await PayrollRunStore.ToDtoAsync(_db, run, lines, ct));
    }
}
