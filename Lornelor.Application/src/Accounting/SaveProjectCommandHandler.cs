/*
 * Saves a job-costing project. It checks the permission, the tenant's company and the inputs, then
 * rejects a code that another live project of the company already uses. On update it loads the
 * project and brings its cost centre in line. On create it finds a cost centre by code, or opens
 * one, and ties the new project to it. Both paths apply the same fields and save once.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Accounting;

public sealed class SaveProjectCommandHandler : IRequestHandler<SaveProjectCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveProjectCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    /// <summary>
    /// Returns the project's id on success; other failures come back as a Result, but a missing
    /// project on update throws.
    /// </summary>
    public async Task<Result<Guid>> Handle(SaveProjectCommand r, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanViewAccounts", "keep projects") is { } denied)
            return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();
        if (string.IsNullOrWhiteSpace(r.Code) || string.IsNullOrWhiteSpace(r.Name))
            return Result.Failure<Guid>("Enter the project's code and name.");
        if (r.ContractValue < 0 || r.Budget < 0)
            return Result.Failure<Guid>("The contract value and budget can't be below zero.");

        // The trimmed code drives the uniqueness check, the cost centre lookup and the update, so
        // "AB1 " and "AB1" count as one code.
        var code = r.Code.Trim();

        // A project code is unique per company.
        var codeTaken = await _db.Projects.AnyAsync(p =>
            p.CompanyId == companyId && !p.IsDeleted && p.Code == code && p.Id != r.Id, ct);
        if (codeTaken)
            return Result.Failure<Guid>($"Project {code} is there already.");

        // Snapshot the customer's name.
        string? customerName = null;
        // An unknown customer, or one from another company, leaves customerName null.
        if (r.CustomerId is { } cid)
            customerName = await _db.Customers.AsNoTracking()
                .Where(c => c.Id == cid && c.CompanyId == companyId)
                .Select(c => c.Name).FirstOrDefaultAsync(ct);

        // Falls back to the username when there is no user id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        Project project;
        if (r.Id is { } id)
        {
            project = await _db.Projects.FirstOrDefaultAsync(
                p => p.Id == id && p.CompanyId == companyId && !p.IsDeleted, ct)
                ?? throw new EntityNotFoundException(nameof(Project), id);

            // Keep its cost centre in step (code/name/active).
            var cc = await _db.CostCentres.FirstOrDefaultAsync(c => c.Id == project.CostCentreId, ct);
            // The cost centre stays active only while the status is Planned or Active. If no cost
            // centre is found, nothing changes.
            cc?.Change(code, r.Name.Trim(), r.Status is ProjectStatus.Planned or ProjectStatus.Active, userId);
        }
        else
        {
            // A project always owns a CostCentre (key on the code). Reuse an existing one
            // with this code if there is one; otherwise open it.
            var cc = await _db.CostCentres.FirstOrDefaultAsync(
                c => c.CompanyId == companyId && c.Code == code && !c.IsDeleted, ct);
            // A reused cost centre keeps its own name; only a newly opened one takes the project's
            // name.
            if (cc is null)
            {
                cc = new CostCentre(companyId, code, r.Name.Trim(), _device.DeviceId, userId);
                _db.CostCentres.Add(cc);
            }

            project = new Project(companyId, cc.Id, _device.DeviceId, userId);
            _db.Projects.Add(project);
        }

        project.Update(code, r.Name, r.CustomerId, customerName, r.ContractValue, r.Budget,
            r.StartDate, r.EndDate, r.Status, r.Notes, userId);

        // A single save writes any new cost centre, the project and the cost centre changes
        // together.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(project.Id);
    }
}
