/*
 * Three MediatR handlers for a company's leave records. The first builds the leave book: the
 * policy, the leave year that holds a given date, and every employee's balance on that date. The
 * second lists one employee's leave entries. The third validates and saves a new leave policy.
 * Each handler first resolves the current company from TenantScope and reads or writes only that
 * company's data.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The leave policy, the start of the leave year and every employee's leave balance.
/// </summary>
public sealed record LeaveBookDto(
    LeaveOptions Options,
    DateTime YearStart,
    IReadOnlyList<LeaveBalanceDto> Employees);

public sealed class GetLeaveBookQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    : IRequestHandler<GetLeaveBookQuery, Result<LeaveBookDto>>
{
    public async Task<Result<LeaveBookDto>> Handle(GetLeaveBookQuery request, CancellationToken ct)
    {
        // With no current company, the handler returns the tenant failure before touching the
        // database.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<LeaveBookDto>();

        var options = (await CompanyOptions.LoadAsync(db, companyId, ct)).Payroll.Leave;
        // With no AsOf given, today's date from the clock's local time is used, with the time of
        // day dropped.
        var asOf = request.AsOf ?? clock.LocalNow.Date;
        var employees = await LeaveBook.LoadAsync(db, companyId, options, asOf, null, ct);

        return Result<LeaveBookDto>.Success(new LeaveBookDto(
            options with { Types = options.AllTypes.ToList() }, // always the full list
            options.YearOf(asOf),
            employees));
    }
}

/// <summary>One employee's own account: every allowance and leave they were given or took.</summary>
public sealed record GetLeaveLedgerQuery(Guid EmployeeId)
    : IRequest<Result<IReadOnlyList<LeaveLedgerLine>>>;

public sealed class GetLeaveLedgerQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetLeaveLedgerQuery, Result<IReadOnlyList<LeaveLedgerLine>>>
{
    public async Task<Result<IReadOnlyList<LeaveLedgerLine>>> Handle(GetLeaveLedgerQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<LeaveLedgerLine>>();

        // Soft-deleted entries are skipped, newest FromDate comes first, and ties go by newest
        // CreatedOn. The last field is true when an entry is linked to a final settlement. An
        // employee of another company gives an empty list, still as success.
        return Result<IReadOnlyList<LeaveLedgerLine>>.Success(await db.LeaveEntries.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.EmployeeId == request.EmployeeId && !l.IsDeleted)
            .OrderByDescending(l => l.FromDate).ThenByDescending(l => l.CreatedOn)
            .Select(l => new LeaveLedgerLine(l.Id, l.FromDate, l.ToDate, l.LeaveTypeName, l.Kind, l.Days, l.Notes,
                l.FinalSettlementId != null))
            .ToListAsync(ct));
    }
}

/// <summary>
/// Save the company's leave policy: its leave year, weekends and the leave types it offers.
/// Leaving out a leave type someone was entered against is refused, so balances can't break.
/// </summary>
public sealed record SaveLeaveOptionsCommand(LeaveOptions Options) : IRequest<Result>;

public sealed class SaveLeaveOptionsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SaveLeaveOptionsCommand, Result>
{
    public async Task<Result> Handle(SaveLeaveOptionsCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant check, so a user who lacks CanManageCompany
        // is refused even when no company is set.
        var denied = PermissionGuard.Deny(currentUser, "CanManageCompany", "change leave settings");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var o = request.Options;
        // The month must be 1 to 12.
        if (o.YearStartMonth is < 1 or > 12)
            return Result.Failure("Choose the month the leave year starts.");

        // Validate every type before writing, and make the ids/flags consistent (a leave type
        // that carries no pay never carries days forward and is never cashed out).
        var types = new List<LeaveType>();
        // A null Types list is treated as empty and then fails the count check below.
        foreach (var t in o.Types ?? [])
        {
            var name = t.Name.Trim();
            if (name.Length is 0 or > 60) return Result.Failure("Give every leave type a name (up to 60 letters).");
            // Names are compared after trimming and without regard to case, so "Sick" and " sick "
            // count as two types with the same name.
            if (types.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Result.Failure($"There are two leave types called \"{name}\".");
            if (t.DaysPerYear is < 0 or > 366 || t.CarryForwardMax is < 0 or > 366)
                return Result.Failure($"{name}: days a year and days carried forward are 0 to 366.");
            // For example, an unpaid type sent with CarryForwardMax 5, Encashable true and an
            // empty Id is stored with 0, false and a new Guid.
            types.Add(t with
            {
                Name = name,
                Id = t.Id == Guid.Empty ? Guid.NewGuid() : t.Id,
                CarryForwardMax = t.Paid ? t.CarryForwardMax : 0,
                Encashable = t.Paid && t.Encashable
            });
        }
        if (types.Count == 0) return Result.Failure("Keep at least one leave type.");

        // Can't remove a leave type a leave has been booked against.
        var used = await db.LeaveEntries.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted)
            .Select(l => new { l.LeaveTypeId, l.LeaveTypeName }).Distinct().ToListAsync(ct);
        // Types are matched by Id, so renaming a type is allowed. Re-sending an existing type with
        // an empty Id gives it a new Guid and counts as removing the old one.
        var orphan = used.FirstOrDefault(u => types.All(t => t.Id != u.LeaveTypeId));
        if (orphan is not null)
            return Result.Failure($"{orphan.LeaveTypeName} leave has entries, so it can't be removed; switch it off instead.");

        // The company row is loaded with tracking so that the SetSettings change is written by
        // SaveChangesAsync.
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("No active company.");

        // The full settings are parsed so that only Payroll.Leave is replaced. It keeps the other
        // fields of the submitted options, but its Types become the validated list.
        var all = CompanyOptions.Parse(company.SettingsJson);
        // The user id is recorded when there is one, otherwise the username.
        var savedBy = currentUser.UserId?.ToString() ?? currentUser.Username;
        company.SetSettings((all with { Payroll = all.Payroll with { Leave = o with { Types = types } } }).ToJson(), savedBy);
        await db.SaveChangesAsync(savedBy, ct);

        return Result.Success();
    }
}
