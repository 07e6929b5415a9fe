/*
 * Saves edits to a draft payroll run of the caller's company. The handler checks permission and
 * tenant, loads the run, rejects runs that aren't drafts, negative days or amounts, and an unknown
 * pay-from account, then lets PayrollRunStore work out the lines, write them onto the run and
 * build the returned DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

public sealed record SavePayrollRunCommand(
    Guid RunId,
    DateTime PaymentDate,
    Guid? PaidFromAccountId,
    string? Notes,
    IReadOnlyList<PayrollLineInput> Lines) : IRequest<Result<PayrollRunDto>>;

public sealed class SavePayrollRunCommandHandler
    : IRequestHandler<SavePayrollRunCommand, Result<PayrollRunDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SavePayrollRunCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<PayrollRunDto>> Handle(
        SavePayrollRunCommand request, CancellationToken ct)
    {
        // The permission check comes before the tenant lookup, so a caller without
        // CanManageCompany gets the denial even when no company is set.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "run the payroll");
        if (denied is not null)
            return Result.Failure<PayrollRunDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PayrollRunDto>();

        var run = await _db.PayrollRuns
            .FirstOrDefaultAsync(r => r.Id == request.RunId && r.CompanyId == companyId && !r.IsDeleted, ct);
        if (run is null)
            return Result.Failure<PayrollRunDto>("Payroll run not found.");
        if (run.Status != PayrollRunStatus.Draft)
            return Result.Failure<PayrollRunDto>(
                "This payroll is posted; it can't be changed. Cancel it to make it again.");

        if (request.Lines.Any(l => l.UnpaidDays < 0 || l.Items.Any(i => i.Amount < 0)))
            return Result.Failure<PayrollRunDto>("Amounts and days can't be below zero.");

        // A null account is allowed and means "Not paid yet". A set id must match one of the
        // eligible accounts.
        if (request.PaidFromAccountId is Guid from &&
            (await BankAccounts.GetEligibleAsync(_db, companyId, ct)).All(a => a.Id != from))
            return Result.Failure<PayrollRunDto>(
                "Pick a cash or bank account to pay from, or \"Not paid yet\".");

        var lines = await PayrollRunStore.WorkAsync(_db, companyId, run.Month, request.Lines, ct);

        // Falls back to Username when UserId is null.
        var who = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        PayrollRunStore.Store(
            run, request.PaymentDate, request.PaidFromAccountId, request.Notes, lines, who);

        await _db.SaveChangesAsync(who, ct);

        // The DTO is built after saving, from the same worked lines that were stored.
        return Result.Success(await PayrollRunStore.ToDtoAsync(_db, run, lines, ct));
    }
}
