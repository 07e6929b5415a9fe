/*
 * Creates a lead when no Id is given, or updates an existing lead of the current company, and
 * returns its Id. The checks run in order: permission, tenant, a non-blank name and a non-negative
 * expected value. Then the lead is loaded, or created and added, and the converted-lead rule is
 * applied. Finally all fields are set through Update and the changes are saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Sales;

public sealed record SaveLeadCommand(
    Guid?      Id,
    string     Name,
    string?    CompanyName,
    string?    Phone,
    string?    Email,
    string?    City,
    string?    Source,
    LeadStatus Status,
    decimal    ExpectedValue,
    string?    AssignedTo,
    DateTime?  NextFollowUp,
    string?    Notes,
    string?    LostReason) : IRequest<Result<Guid>>;

public sealed class SaveLeadCommandHandler : IRequestHandler<SaveLeadCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService   _currentUser;
    private readonly IDeviceService        _device;

    public SaveLeadCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db          = db;
        _currentUser = currentUser;
        _device      = device;
    }

    public async Task<Result<Guid>> Handle(SaveLeadCommand r, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanCreateCustomer", "keep leads")
            is { } permError)
            return Result.Failure<Guid>(permError);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();
        if (string.IsNullOrWhiteSpace(r.Name))
            return Result.Failure<Guid>("Enter the lead's name.");
        // Zero passes; only negative values are refused.
        if (r.ExpectedValue < 0)
            return Result.Failure<Guid>("The expected value can't be below zero.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        Lead lead;
        // An id that is unknown, belongs to another company or is deleted throws
        // EntityNotFoundException instead of returning a failure.
        if (r.Id is { } id)
        {
            lead = await _db.Leads
                .FirstOrDefaultAsync(l => l.Id == id && l.CompanyId == companyId
                                       && !l.IsDeleted, ct)
                ?? throw new EntityNotFoundException(nameof(Lead), id);
        }
        else
        {
            // A new lead takes the company, this device's id and the acting user's id.
            lead = new Lead(companyId, _device.DeviceId, userId);
            _db.Leads.Add(lead);
        }
        // Once a lead has a CustomerId, any status but Won is refused, so a converted lead cannot
        // be reopened or marked lost.
        if (lead.CustomerId is not null && r.Status != LeadStatus.Won)
            return Result.Failure<Guid>("This lead is a customer already.");

        lead.Update(r.Name, r.CompanyName, r.Phone, r.Email, r.City, r.Source,
            r.Status, r.ExpectedValue, r.AssignedTo, r.NextFollowUp, r.Notes,
            r.LostReason, userId);

        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(lead.Id);
    }
}
