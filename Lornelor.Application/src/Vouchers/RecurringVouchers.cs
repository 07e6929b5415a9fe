/*
 * Stops a recurring voucher schedule, or runs every due schedule for the current tenant company by
 * copying each schedule's source voucher into new vouchers. Stopping checks the user's permission,
 * finds the schedule within the company, calls Stop with the acting user and saves. Processing
 * returns an empty list when the company's RecurringVouchers feature is off. Otherwise it loads
 * active schedules dated on or before today, fetches each source voucher, and sends one
 * SaveVoucherCommand per run date. Schedule changes are saved once at the end under "system", and
 * the created voucher numbers are returned.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

// Stop and process recurring vouchers (feature-gated on Company.Features.RecurringVouchers).

// ---------------------------------------------------------------------------
// Stop
// ---------------------------------------------------------------------------

public sealed class StopRecurringVoucherCommandHandler : IRequestHandler<StopRecurringVoucherCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public StopRecurringVoucherCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(StopRecurringVoucherCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant check, so a denied user gets the denial
        // message even without a company.
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateJournalEntry", "stop repeating vouchers");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Matching on CompanyId as well as Id makes a schedule from another company read as not
        // found.
        var schedule = await _db.RecurringVoucherSchedules
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == companyId, ct);
        if (schedule is null) return Result.Failure("Not found.");

        // The user id, as text, names the actor when present; otherwise the username does.
        var actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        schedule.Stop(actor);
        await _db.SaveChangesAsync(actor, ct);
        return Result.Success();
    }
}

public record ProcessDueRecurringVouchersCommand :
    IRequest<Result<IReadOnlyList<string>>>;

public sealed class ProcessDueRecurringVouchersCommandHandler
    : IRequestHandler<ProcessDueRecurringVouchersCommand, Result<IReadOnlyList<string>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    private readonly IDateTimeProvider _dateTime;

    public ProcessDueRecurringVouchersCommandHandler(IApplicationDbContext db, IMediator mediator, IDateTimeProvider dateTime)
    {
        _db = db;
        _mediator = mediator;
        _dateTime = dateTime;
    }

    public async Task<Result<IReadOnlyList<string>>> Handle(
        ProcessDueRecurringVouchersCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<string>>();
        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        // A disabled feature is a success with no vouchers, not a failure.
        if (!options.Features.RecurringVouchers) return Result.Success<IReadOnlyList<string>>(Array.Empty<string>());

        // Only the local date is compared, so anything dated today or earlier counts as due,
        // however overdue.
        var today = _dateTime.LocalNow.Date;

        var due = await _db.RecurringVoucherSchedules
            .Where(s => s.CompanyId == companyId && s.IsActive && s.NextRunOn <= today)
            .ToListAsync(ct);

        var made = new List<string>();
        foreach (var schedule in due)
        {
            var sourceResult = await _mediator.Send(new GetVoucherByIdQuery(schedule.SourceVoucherId), ct);
            // A source voucher that can't be loaded, or has been cancelled, stops the schedule
            // rather than skipping it, so later sweeps don't retry it.
            if (sourceResult.IsFailure || sourceResult.Value.IsCancelled)
            {
                schedule.Stop("system");
                continue;
            }
            var src = sourceResult.Value;

            // IsActive and NextRunOn are re-read after each Made call, so the loop ends once the
            // schedule is stopped or its next date passes today. The 24 caps how many vouchers one
            // schedule makes per sweep.
            for (var i = 0; i < 24 && schedule.IsActive && schedule.NextRunOn <= today; i++)
            {
                // The copy is dated at the schedule's NextRunOn. Journal lines are copied only for
                // Journal vouchers, and splits only for account-party or expense-claim vouchers. A
                // transfer's destination comes from the source's PartyId, and an empty narration
                // becomes "Repeats" plus the source number.
                var command = new SaveVoucherCommand(
                    VoucherId: null,
                    Kind: src.Kind,
                    Mode: VoucherMode.Recurring, // an automated run is itself recurring
                    Date: schedule.NextRunOn,
                    CashBankAccountId: src.CashBankAccountId,
                    Party: src.Party,
                    PartyId: src.PartyId,
                    Amount: src.Amount,
                    Allocations: null,
                    JournalLines: src.Kind == VoucherKind.Journal
                        ? src.JournalLines.Select(l => new VoucherJournalLineInput(l.AccountId, l.Debit, l.Credit, l.Narration, l.CostCentreId))
                            .ToList()
                        : null,
                    Reference: src.Reference,
                    Narration: string.IsNullOrWhiteSpace(src.Narration)
                        ? $"Repeats {src.VoucherNumber}" : src.Narration,
                    PaymentMethod: src.PaymentMethod,
                    PayeeName: src.PayeeName,
                    Splits: src.Party == Domain.Enums.VoucherParty.Account || src.Kind == VoucherKind.ExpenseClaim
                        ? src.Splits?.Select(sp => new VoucherSplitInput(sp.AccountId, sp.Amount, sp.Narration, sp.CostCentreId)).ToList()
                        : null,
                    Withholding: src.Withholding,
                    CostCentreId: src.CostCentreId,
                    WithholdingSection: src.WithholdingSection,
                    SalesTax: src.SalesTax,
                    ToAccountId: src.Kind == VoucherKind.Transfer ? src.PartyId : null,
                    EmployeeId: src.EmployeeId);

                var result = await _mediator.Send(command, ct);
                // A failure ends only this schedule's loop; the remaining schedules still run.
                if (result.IsFailure) break; // leave NextRunOn as-is; retry on the next sweep

                // The same number is both returned to the caller and recorded on the schedule by
                // Made.
                made.Add(result.Value.VoucherNumber);
                schedule.Made(result.Value.VoucherNumber, "system");
            }
        }

        // This one save commits every Stop and Made change from the loop above.
        await _db.SaveChangesAsync("system", ct);
        return Result.Success<IReadOnlyList<string>>(made);
    }
}
