using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The per-month closing switch (distinct from the yearly "closing conversion" lock):
/// administrators close or reopen whole calendar months up to a cut-off date. The only stored
/// value is the cut-off (<see cref="MonthClosingOptions.ClosedUpTo"/>, the last day of the latest
/// closed month); the month grid in the UI is derived from it. The setting lives on the company,
/// next to the year-end lock, and entry paths honour it through <see cref="BooksLock.CheckDetailAsync"/>.
/// </summary>
public sealed record MonthClosingDto(
    DateTime? ClosedUpTo, bool AskApproval, DateTime? YearClosedUpTo,
    IReadOnlyList<MonthClosingStep> History);

public record GetMonthClosingQuery() : IRequest<Result<MonthClosingDto>>;

public sealed class GetMonthClosingQueryHandler : IRequestHandler<GetMonthClosingQuery, Result<MonthClosingDto>>
{
    private readonly IApplicationDbContext _context;

    public GetMonthClosingQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<MonthClosingDto>> Handle(GetMonthClosingQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<MonthClosingDto>();
        }

        var options = (await CompanyOptions.LoadAsync(_context, companyId, ct)).MonthClosing;
        var yearLock = await BooksLock.YearClosedUntilAsync(_context, companyId, ct);

        // History is stored oldest first and reversed here so the newest step comes first. A null
        // history yields an empty list.
        return Result.Success(new MonthClosingDto(
            options.ClosedUpTo, options.AskApproval, yearLock,
            (options.History ?? new List<MonthClosingStep>()).AsEnumerable().Reverse().ToList()));
    }
}

public record SetMonthClosingCommand(DateTime? UpToMonth, bool AskApproval)
    : IRequest<Result<string>>, IAffectsDashboardStats;

public sealed class SetMonthClosingCommandHandler : IRequestHandler<SetMonthClosingCommand, Result<string>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public SetMonthClosingCommandHandler(
        IApplicationDbContext context, ICurrentUserService currentUser, IDateTimeProvider dateTime, IAuditService audit)
    {
        _context = context;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _audit = audit;
    }

    public async Task<Result<string>> Handle(SetMonthClosingCommand request, CancellationToken ct)
    {
        // Closing a period and later reopening it are period-closing authority actions (the same
        // CanCloseFinancialYear key that gates the year-end lock). Plain entry permissions are
        // deliberately not enough.
        var denied = PermissionGuard.Deny(_currentUser, "CanCloseFinancialYear", "close or reopen months");
        if (denied != null)
        {
            return Result.Failure<string>(denied);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<string>();
        }

        // Loaded tracked, because SetSettings changes this entity and SaveChangesAsync below
        // persists it.
        var company = await _context.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company == null)
        {
            return Result.Failure<string>("No active company.");
        }

        // The cut-off is the last day of the given month: the books are closed up to and
        // including that day. Null (nothing ticked / the tick removed) closes no month.
        var cutOff = request.UpToMonth is { } m
            ? new DateTime(m.Year, m.Month, 1).AddMonths(1).AddDays(-1)
            : (DateTime?)null;

        // Only a month that has ENDED can be closed; the running month is never locked.
        var today = _dateTime.LocalNow.Date;
        // The cut-off is compared with the first day of the current month. On 15 March, closing
        // February gives a cut-off of 28 February and passes, while closing March gives 31 March
        // and is refused.
        if (cutOff is { } c && c >= new DateTime(today.Year, today.Month, 1))
        {
            return Result.Failure<string>("Only a month that has ended can be closed. The current month stays open.");
        }

        var all = CompanyOptions.Parse(company.SettingsJson);
        var before = all.MonthClosing;
        var actor = _currentUser.FullName ?? _currentUser.Username;
        // An empty string signals "no change" and is checked below. A cut-off equal to the current
        // one means only the approval flag can differ. An earlier cut-off is a partial reopen:
        // moving from 31 March back to 31 January reads "Reopened from February".
        var action = before.ClosedUpTo == cutOff
            ? (before.AskApproval == request.AskApproval ? "" :
                request.AskApproval ? "Entries in closed months are sent for approval" : "Entries in closed months are refused")
            : cutOff == null ? "Reopened every month"
            : before.ClosedUpTo is { } b && cutOff < b ? $"Reopened from {cutOff.Value.AddDays(1):MMMM yyyy} (closed up to {cutOff:dd MMM yyyy})"
            : $"Closed up to {cutOff:dd MMM yyyy}";
        if (action.Length == 0)
        {
            return Result.Success("Nothing changed.");
        }

        // Only the latest 100 steps are kept, so the oldest ones drop off as new steps are
        // appended.
        var history = (before.History ?? new List<MonthClosingStep>()).Append(new MonthClosingStep(DateTime.UtcNow, actor, action)).TakeLast(100).ToList();
        // The approval flag is written even when only the cut-off changed, so both values always
        // reflect this request.
        var after = before with { ClosedUpTo = cutOff, AskApproval = request.AskApproval, History = history };

        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        company.SetSettings((all with { MonthClosing = after }).ToJson(), user);
        await _context.SaveChangesAsync(user, ct);
        // The audit record is written only after the save returns, and it carries the before and
        // after options for comparison.
        await _audit.LogAsync("Accounting", "MonthClosing", company.Id, AuditAction.Update, action, before, after, ct);

        return Result.Success(action);
    }
}
