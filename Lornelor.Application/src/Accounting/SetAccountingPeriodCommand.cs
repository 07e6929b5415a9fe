/*
 * Replaces the company's accounting period with a one-year range that begins on a requested day.
 * The handler checks permission and the tenant company, works out the end date, and refuses any
 * start on or before the books-lock date. It then edits the latest stored financial year in place,
 * or adds one if none exists, saves, and writes an audit entry with the old and new dates.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// Sets the accounting period: one full year starting on any day, with the restriction that it can't
/// begin on or before the books-lock date.
public record SetAccountingPeriodCommand(DateTime Start) : IRequest<Result<AccountingPeriodDto>>, IAffectsDashboardStats;

public sealed class SetAccountingPeriodCommandHandler : IRequestHandler<SetAccountingPeriodCommand, Result<AccountingPeriodDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;
    private readonly IAuditService _audit;

    public SetAccountingPeriodCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService device, IAuditService audit) =>
        (_context, _currentUser, _device, _audit) = (context, currentUser, device, audit);

    public async Task<Result<AccountingPeriodDto>> Handle(SetAccountingPeriodCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before the tenant lookup, so a user without the right gets the
        // permission failure even when no company is in scope.
        var forbidden = PermissionGuard.Deny(_currentUser, "CanCloseFinancialYear", "change the accounting period");
        if (forbidden is not null) return Result.Failure<AccountingPeriodDto>(forbidden);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<AccountingPeriodDto>();

        var start = request.Start.Date;
        // Example: a start of 1 Apr 2024 plus one year is 1 Apr 2025, and minus one day gives an
        // end of 31 Mar 2025.
        var end = start.AddYears(1).AddDays(-1);
        var closedUntil = await BooksLock.LockedUntilAsync(_context, companyId, cancellationToken);
        // A start equal to the lock date is also refused; with a lock date of 31 Mar 2024 the
        // earliest allowed start is 1 Apr 2024.
        if (closedUntil is { } lockDate && start <= lockDate)
            return Result.Failure<AccountingPeriodDto>(
                $"The books are closed up to {lockDate:dd MMM yyyy}, so the period has to start after that ({lockDate.AddDays(1):dd MMM yyyy} or later).");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // The period is one governed range — overwrite it in place rather than keeping a year per fixture.
        var year = await AccountingPeriod.LatestAsync(_context, companyId, cancellationToken);
        // Taken before SetPeriod changes the entity, so the audit keeps the old dates; it is null
        // when no year existed yet.
        var before = year is null ? null : new { year.StartDate, year.EndDate };
        if (year is null)
            _context.FinancialYears.Add(new FinancialYear(companyId, AccountingPeriod.Name(start, end), start, end, _device.DeviceId, userId));
        else
            year.SetPeriod(AccountingPeriod.Name(start, end), start, end, userId);

        // Saving happens before the audit write, so an exception while saving leaves no audit
        // entry.
        await _context.SaveChangesAsync(userId, cancellationToken);

        await _audit.LogAsync("Accounting", "FinancialYear", year?.Id ?? Guid.Empty, AuditAction.Update,
            $"Accounting period set to {start:dd MMM yyyy} – {end:dd MMM yyyy}.",
            before, new { Start = start, End = end }, cancellationToken);

        return Result.Success(new AccountingPeriodDto(start, end, AccountingPeriod.Name(start, end), closedUntil));
    }
}
