/*
 * Sales targets for a salesman and month are created, edited, soft-deleted or copied forward a
 * month here. Both handlers first check the company-manage permission and the tenant's company id,
 * and every query is filtered to that company. Saving normalizes the month to its first day and
 * validates the amounts and the item or group scope. It also refuses a second live target for the
 * same salesman, month, item and group. Moving an edited target to another month or salesman
 * soft-deletes the old row and adds a new one, so the returned id changes.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Distribution;

/* ---------------- Save one target ---------------- */

/// <summary>
/// Create a target, or change one (with its id): a value, a quantity,
/// for an item or an item group, for a salesman, for a month
/// </summary>
public sealed record SaveSalesTargetCommand(
    Guid? Id,
    DateTime Month,
    Guid EmployeeId,
    Guid? ProductId,
    string? ItemGroup,
    decimal TargetValue,
    decimal TargetQuantity) : IRequest<Result<Guid>>;

public sealed class SaveSalesTargetCommandHandler
    : IRequestHandler<SaveSalesTargetCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveSalesTargetCommandHandler(IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveSalesTargetCommand r, CancellationToken ct)
    {
        string? deny = PermissionGuard.Deny(_currentUser, "CanManageCompany", "set targets");

        if (deny is not null)
        {
            return Result.Failure<Guid>(deny);
        }

        if (!TenantScope.TryGetCompanyId(out Guid companyId))
        {
            return TenantScope.MissingCompany<Guid>();
        }

        // A non-null message from the company's targets switch ends the request before any target
        // is read.
        string? off = await DistributionGuard.OffAsync(_db, companyId,
            f => f.DistTargets, "Targets", ct);

        if (off is not null)
        {
            return Result.Failure<Guid>(off);
        }

        bool knownSalesman = await _db.Employees
            .AnyAsync(e => e.Id == r.EmployeeId && e.CompanyId == companyId, ct);

        if (!knownSalesman)
        {
            return Result.Failure<Guid>("Choose the salesman.");
        }

        if (r.TargetValue < 0 || r.TargetQuantity < 0)
        {
            return Result.Failure<Guid>("A target can't be below zero.");
        }

        if (r.TargetValue == 0 && r.TargetQuantity == 0)
        {
            return Result.Failure<Guid>("Enter the target value or quantity.");
        }

        // Only a quantity needs a scope: a value-only target, such as value 5000 with quantity 0
        // and neither item nor group, passes as a target with no item or group.
        if (r.TargetQuantity > 0 && r.ProductId is null && string.IsNullOrWhiteSpace(r.ItemGroup))
        {
            return Result.Failure<Guid>("A quantity target is for an item or an item group: choose one.");
        }

        if (r.ProductId is Guid pid && !await _db.Products
            .AnyAsync(p => p.Id == pid && p.CompanyId == companyId, ct))
        {
            return Result.Failure<Guid>("Item not found.");
        }

        // Drops the day and time, so any date in a month maps to that month's 1st and matches
        // stored months exactly.
        DateTime month = new(r.Month.Year, r.Month.Month, 1);

        // A group is kept only when no item is chosen; with an item the group is stored as null.
        // Trimming makes " Soap " and "Soap" compare equal in the duplicate check below.
        string? group = r.ProductId is null && !string.IsNullOrWhiteSpace(r.ItemGroup)
            ? r.ItemGroup.Trim()
            : null;

        // one target per salesman-month-scope (the filter skips soft-deleted)
        bool duplicate = await _db.SalesTargets.AnyAsync(t =>
            t.CompanyId == companyId && !t.IsDeleted &&
            t.Month == month && t.EmployeeId == r.EmployeeId &&
            t.ProductId == r.ProductId && t.ItemGroup == group &&
            t.Id != r.Id, ct);

        // The t.Id != r.Id term keeps an edited target from clashing with itself; a new target has
        // no id, so no row is excluded.
        if (duplicate)
        {
            return Result.Failure<Guid>(
                "This salesman has this target for the month already; change that one.");
        }

        string? userId = DistributionGuard.UserId(_currentUser);

        SalesTarget target;

        if (r.Id is Guid id)
        {
            // An unknown or already deleted id throws here, whereas the delete path returns a
            // failure result.
            SalesTarget existing = await _db.SalesTargets.FirstOrDefaultAsync(
                t => t.Id == id && t.CompanyId == companyId && !t.IsDeleted, ct)
                ?? throw new EntityNotFoundException(nameof(SalesTarget), id);

            // Only a change of month or salesman re-homes the row; a change of item, group or
            // amounts updates it in place under the same id.
            if (existing.Month != month || existing.EmployeeId != r.EmployeeId)
            {
                // the identity changed: re-home it as a new target
                existing.IsDeleted = true;
                target = new SalesTarget(companyId, month, r.EmployeeId, _device.DeviceId, userId);
                _db.SalesTargets.Add(target);
            }
            else
            {
                target = existing;
            }
        }
        else
        {
            target = new SalesTarget(companyId, month, r.EmployeeId, _device.DeviceId, userId);
            _db.SalesTargets.Add(target);
        }

        // Applies the scope and amounts to whichever row was chosen, new or existing, before the
        // single save.
        target.Update(r.ProductId, group, r.TargetValue, r.TargetQuantity, userId);

        // One save commits the soft-delete of the old row and the insert of its replacement
        // together.
        await _db.SaveChangesAsync(userId, ct);

        return Result.Success(target.Id);
    }
}

/* ---------------- Delete / copy ---------------- */

/// <summary>
/// Delete a target (with a DeleteId), or copy a month's targets onto the
/// month after
/// </summary>
public sealed record ChangeSalesTargetsCommand(
    Guid? DeleteId,
    DateTime? CopyFromMonth = null) : IRequest<Result<int>>;

public sealed class ChangeSalesTargetsCommandHandler
    : IRequestHandler<ChangeSalesTargetsCommand, Result<int>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public ChangeSalesTargetsCommandHandler(IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<int>> Handle(ChangeSalesTargetsCommand request, CancellationToken ct)
    {
        string? deny = PermissionGuard.Deny(_currentUser, "CanManageCompany", "set targets");

        if (deny is not null)
        {
            return Result.Failure<int>(deny);
        }

        if (!TenantScope.TryGetCompanyId(out Guid companyId))
        {
            return TenantScope.MissingCompany<int>();
        }

        string? userId = DistributionGuard.UserId(_currentUser);

        // A delete id wins: when both fields are set, the copy month is ignored. A successful
        // delete reports a count of 1.
        if (request.DeleteId is Guid id)
        {
            SalesTarget? target = await _db.SalesTargets.FirstOrDefaultAsync(
                x => x.Id == id && x.CompanyId == companyId && !x.IsDeleted, ct);

            if (target is null)
            {
                return Result.Failure<int>("Target not found.");
            }

            target.IsDeleted = true;
            target.ModifiedOn = DateTime.UtcNow;
            target.ModifiedBy = userId;

            await _db.SaveChangesAsync(userId, ct);

            return Result.Success(1);
        }

        if (request.CopyFromMonth is not DateTime from0)
        {
            return Result.Failure<int>("Nothing to do.");
        }

        DateTime from = new(from0.Year, from0.Month, 1);
        // AddMonths rolls December over to January of the next year.
        DateTime to = from.AddMonths(1);

        // Read without tracking because these rows are only compared and copied; the copies are
        // new entities.
        List<SalesTarget> source = await _db.SalesTargets.AsNoTracking()
            .Where(t => t.CompanyId == companyId && !t.IsDeleted && t.Month == from)
            .ToListAsync(ct);

        List<SalesTarget> existing = await _db.SalesTargets.AsNoTracking()
            .Where(t => t.CompanyId == companyId && !t.IsDeleted && t.Month == to)
            .ToListAsync(ct);

        int copied = 0;

        // A source target is skipped when the next month already has one for the same salesman,
        // item and group. With 3 source targets and 1 match already present, 2 are added. A second
        // run then adds 0.
        foreach (SalesTarget s in source.Where(s => !existing.Any(e =>
            e.EmployeeId == s.EmployeeId && e.ProductId == s.ProductId && e.ItemGroup == s.ItemGroup)))
        {
            // The copy takes the current device and user, not those of the source row.
            SalesTarget copy = new(companyId, to, s.EmployeeId, _device.DeviceId, userId);
            copy.Update(s.ProductId, s.ItemGroup, s.TargetValue, s.TargetQuantity, userId);

            _db.SalesTargets.Add(copy);
            copied++;
        }

        // With nothing copied, no save is made and the result is a success with 0, not a failure.
        if (copied > 0)
        {
            await _db.SaveChangesAsync(userId, ct);
        }

        return Result.Success(copied);
    }
}
