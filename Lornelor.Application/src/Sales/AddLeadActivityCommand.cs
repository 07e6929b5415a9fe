/*
 * Adds a dated note to one lead of the current company and sets its next follow-up. After the
 * permission, tenant and note checks, the lead's activity history is read from its JSON string,
 * the new entry is put first, and the whole list is written back through SetActivities before
 * saving.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>A call/visit note on a lead, with the next follow-up date.</summary>
public sealed record AddLeadActivityCommand(
    Guid LeadId, DateTime Date, string Note, DateTime? NextFollowUp) : IRequest<Result>;

public sealed class AddLeadActivityCommandHandler
    : IRequestHandler<AddLeadActivityCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService   _currentUser;

    public AddLeadActivityCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(AddLeadActivityCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanCreateCustomer", "keep leads")
            is { } permError)
            return Result.Failure(permError);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();
        if (string.IsNullOrWhiteSpace(request.Note))
            return Result.Failure("Write what was done.");

        // Only an undeleted lead of this company matches; any other id returns a failure result.
        var lead = await _db.Leads.FirstOrDefaultAsync(l => l.Id == request.LeadId
            && l.CompanyId == companyId && !l.IsDeleted, ct);
        if (lead is null) return Result.Failure("Lead not found.");

        var activities = JsonSerializer.Deserialize<List<LeadActivity>>(lead.ActivitiesJson)
                         ?? new List<LeadActivity>();
        // Index 0 keeps the newest note first; .Date drops the time, so 14:30 on the 5th is stored
        // as the 5th.
        activities.Insert(0, new LeadActivity(
            request.Date.Date, request.Note.Trim(), _currentUser.Username));

        // The username stands in when there is no user id; this one value stamps both the lead and
        // the save.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        lead.SetActivities(JsonSerializer.Serialize(activities),
            request.NextFollowUp, userId);

        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
