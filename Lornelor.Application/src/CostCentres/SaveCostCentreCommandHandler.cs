/*
 * Saves a cost centre for the caller's company. It checks permission and company scope, then
 * validates the code, name, dates, budget, email and parent link. It then either loads and changes
 * the existing entity or adds a new one. Details are written afterwards, and one SaveChangesAsync
 * call commits everything before the entity's Id is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.CostCentres;

/// <summary>
/// Create a cost centre (Id = null) or edit one (Id set).
///
/// A new cost centre always gets its details. An edit writes them only when
/// <c>WithDetails</c> is set. Callers that send only code, name and active
/// therefore leave the other details as they were.
/// </summary>
public sealed class SaveCostCentreCommandHandler
    : IRequestHandler<SaveCostCentreCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveCostCentreCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveCostCentreCommand request, CancellationToken ct)
    {
        // The permission check runs before any validation or query, so a caller without the right
        // learns nothing about the data.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "manage cost centres");
        if (denied is not null) return Result.Failure<Guid>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        var code = (request.Code ?? "").Trim();
        var name = (request.Name ?? "").Trim();
        // Both checks use the trimmed values, so a whitespace-only code counts as empty, and " "
        // plus 20 characters plus " " passes the 20-character limit.
        if (code.Length == 0 || name.Length == 0)
            return Result.Failure<Guid>("Type a code and a name.");
        if (code.Length > 20 || name.Length > 100)
            return Result.Failure<Guid>("The code can be up to 20 characters and the name up to 100.");

        // A code is unique within the company.
        var taken = await _db.CostCentres
            .AnyAsync(c => c.CompanyId == companyId && c.Id != request.Id && c.Code == code, ct);
        // The query skips the centre's own row when editing, so keeping an unchanged code is not a
        // clash; for a new centre (Id null) every row in the company is compared.
        if (taken) return Result.Failure<Guid>($"Code {code} is already used.");

        // Only the date parts are compared, so a start and end on the same day pass, and a missing
        // date on either side skips the check.
        if (request.StartDate is { } from && request.EndDate is { } to && to.Date < from.Date)
            return Result.Failure<Guid>("The end date is before the start date.");
        if (request.AnnualBudget < 0)
            return Result.Failure<Guid>("The budget can't be below zero.");
        // Only the presence of '@' is tested; a blank or whitespace email skips the test.
        if (!string.IsNullOrWhiteSpace(request.Email) && !request.Email.Contains('@'))
            return Result.Failure<Guid>("That email address doesn't look right.");

        // A cost centre that is its own parent — directly, or several hops up —
        // turns every walk that follows ParentId into an infinite loop.
        if (request.ParentId is { } parentId)
        {
            // All Id and ParentId pairs in the company are loaded in one query, so the walk below
            // runs in memory.
            var links = await _db.CostCentres
                .AsNoTracking()
                .Where(c => c.CompanyId == companyId)
                .Select(c => new { c.Id, c.ParentId })
                .ToListAsync(ct);

            if (links.All(c => c.Id != parentId))
                return Result.Failure<Guid>("The parent cost centre wasn't found.");

            // The walk starts at the requested parent and climbs until a row has no parent or
            // isn't found. Editing A with parent B, where B's parent is A, reaches A and is
            // rejected.
            for (Guid? step = parentId; step is not null; step = links.FirstOrDefault(c => c.Id == step)?.ParentId)
            {
                if (request.Id is { } self && step == self)
                    return Result.Failure<Guid>("A cost centre can't come under itself or one of its own sub-centres.");
            }
        }

        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        CostCentre entity;
        if (request.Id is { } id)
        {
            // The company filter means an Id from another company is treated as not found and
            // throws.
            entity = await _db.CostCentres
                       .FirstOrDefaultAsync(c => c.Id == id && c.CompanyId == companyId, ct)
                   ?? throw new InvalidOperationException("Not found.");

            entity.Change(code, name, request.IsActive, user);
        }
        else
        {
            entity = new CostCentre(companyId, code, name, _device.DeviceId, user);
            _db.CostCentres.Add(entity);
        }

        // The date, budget, email and parent checks above run even when the details are not
        // written.
        if (request.WithDetails || request.Id is null)
        {
            entity.SetDetails(
                kind:         request.Kind,
                parentId:     request.ParentId,
                manager:      request.Manager,
                location:     request.Location,
                phone:        request.Phone,
                email:        request.Email,
                startDate:    request.StartDate,
                endDate:      request.EndDate,
                annualBudget: request.AnnualBudget,
                notes:        request.Notes,
                modifiedBy:   user);
        }

        await _db.SaveChangesAsync(user, ct);

        return Result.Success(entity.Id);
    }
}
