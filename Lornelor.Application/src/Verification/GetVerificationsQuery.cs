/*
 * Lists the current user's verification requests in the current company, either those addressed to
 * them or those they sent, newest first. The handler checks the tenant, then the user, filters by
 * direction and optionally by pending status, caps the row count, and maps each row to a
 * VerificationDto. The DTO keeps the direction flag, so its computed properties decide who may
 * answer or nudge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// A verification request as shown to either party.
/// </summary>
public sealed record VerificationDto(
    Guid Id,
    string DocumentKind,
    string Route,
    Guid RecordId,
    string DocumentNumber,
    decimal Amount,
    string FromName,
    string ToName,
    string? Note,
    DateTime? DueOn,
    VerificationStatus Status,
    string? Response,
    DateTime SentOn,
    DateTime? RespondedOn,
    int Reminders,
    /// <summary>True when this arrived for me to answer; false when I sent it out.</summary>
    bool ToMe)
{
    public bool IsPending => Status == VerificationStatus.Pending;
    /// <summary>Only the party being asked can answer it.</summary>
    public bool CanAnswer => ToMe && IsPending;
    /// <summary>Only the party waiting on an answer can nudge for one.</summary>
    public bool CanBuzz => !ToMe && IsPending;
    /// <summary>
    /// A request is overdue only while pending and only when its due date is strictly before
    /// today's local date, so one due today is not overdue.
    /// </summary>
    public bool IsOverdue => IsPending && DueOn is { } due && due < DateTime.Today;
    /// <summary>
    /// Trim removes the stray space when either part is empty, e.g. "" + " " + "INV-7" gives
    /// "INV-7".
    /// </summary>
    public string What => (DocumentKind + " " + DocumentNumber).Trim();
    public string StatusText => Status switch
    {
        VerificationStatus.Verified  => "Verified",
        VerificationStatus.Rejected or VerificationStatus.Returned => "Needs changes",
        VerificationStatus.Cancelled => "Taken back",
        _ => IsOverdue ? "Waiting (overdue)" : "Waiting"
    };
}

public sealed record GetVerificationsQuery(bool ToMe, bool PendingOnly = false, int Take = 300)
    : IRequest<Result<IReadOnlyList<VerificationDto>>>;

public sealed class GetVerificationsQueryHandler : IRequestHandler<GetVerificationsQuery, Result<IReadOnlyList<VerificationDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetVerificationsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<VerificationDto>>> Handle(GetVerificationsQuery request, CancellationToken ct)
    {
        // A missing company fails the query, while a missing user id below yields an empty
        // success.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<VerificationDto>>();
        if (_currentUser.UserId is not { } me)
            return Result.Success<IReadOnlyList<VerificationDto>>(Array.Empty<VerificationDto>());

        var q = _db.VerificationRequests.AsNoTracking()
            .Where(v => v.CompanyId == companyId && (request.ToMe ? v.ToUserId == me : v.FromUserId == me));

        if (request.PendingOnly)
            q = q.Where(v => v.Status == VerificationStatus.Pending);

        // Take is clamped to 1..1000, so 0 or a negative value returns one row and 5000 returns
        // 1000; ordering before Take keeps the newest rows.
        var rows = await q.OrderByDescending(v => v.CreatedOn)
            .Take(Math.Clamp(request.Take, 1, 1000)).ToListAsync(ct);

        return Result.Success<IReadOnlyList<VerificationDto>>(rows.Select(v => new VerificationDto(
            v.Id, v.DocumentKind, v.Route, v.RecordId, v.DocumentNumber, v.Amount, v.FromName, v.ToName,
            v.Note, v.DueOn, v.Status, v.Response, v.CreatedOn, v.RespondedOn, v.Reminders, request.ToMe)).ToList());
    }
}
