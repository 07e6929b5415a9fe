/*
 * Creates a verification request for a saved document and notifies the person asked to check it.
 * Before anything is written, the request must pass several checks in order. These are the tenant
 * company, the company's verification setting, a signed-in sender, an addressee other than the
 * sender, and an active, non-support person of that company. There must also be no pending request
 * for the same record with the same addressee. The entity is then added, the addressee is
 * notified, and one save follows. The new request's Id is returned.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// Send a saved document for somebody to read before it goes out — the draft,
/// the voucher, the quote. They read it and mark it verified, or send it back.
/// </summary>
public sealed class SendForVerificationCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    IDeviceService device,
    Notifier notifier) : IRequestHandler<SendForVerificationCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(SendForVerificationCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();

        // Gated by the company — when it is off, nothing can be sent and so
        // nothing ever needs approving.
        if (!(await CompanyOptions.LoadAsync(db, companyId, ct)).Verification.Enabled)
            return Result.Failure<Guid>("Sending for verification is switched off (Company Settings › Approvals).");

        // Binds the signed-in user's id to me; without one nothing can be sent.
        if (currentUser.UserId is not { } me) return Result.Failure<Guid>("Sign in as a user to send documents.");
        if (request.ToUserId == me) return Result.Failure<Guid>("Choose someone else to verify it.");

        // Read only to check the addressee and take their names, so it is not tracked.
        var to = await AccountAccess.PeopleOf(db, companyId).AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == request.ToUserId && u.IsActive && !u.IsLornelorSupport, ct);
        if (to is null) return Result.Failure<Guid>("That user wasn't found.");

        // Duplicates are keyed by record and addressee, so the same record may be pending with
        // several different people at once.
        var already = await db.VerificationRequests.AnyAsync(v =>
            v.CompanyId == companyId && v.RecordId == request.RecordId
            && v.ToUserId == request.ToUserId && v.Status == VerificationStatus.Pending, ct);
        if (already)
            return Result.Failure<Guid>("It is already waiting with that user. Use Buzz to remind them.");

        // Sender's display name falls back to the username when FullName is null.
        var by = currentUser.FullName ?? currentUser.Username;
        // Addressee name uses the trimmed full name, or the username when the full name is blank.
        var toName = string.IsNullOrWhiteSpace(to.FullName) ? to.Username : to.FullName!.Trim();
        var userId = me.ToString();
        var what = $"{request.DocumentKind} {request.DocumentNumber}".Trim();

        var verification = new VerificationRequest(
            companyId, request.DocumentKind, request.Route, request.RecordId, request.DocumentNumber,
            request.Amount, me, by, to.Id, toName, request.Note, request.DueOn, device.DeviceId, userId);

        db.VerificationRequests.Add(verification);

        // The amount appears only when above zero, formatted with two decimals, e.g. 1234.5 gives
        // "Rs 1,234.50" in an English culture; the note and due date each add a line when present.
        await notifier.NotifyAsync(companyId, to.Id,
            $"Please verify {what}",
            $"{by} sent you {what}{(request.Amount > 0 ? $" (Rs {request.Amount:N2})" : string.Empty)} to verify."
            + (string.IsNullOrWhiteSpace(request.Note) ? string.Empty : $"\nNote: {request.Note.Trim()}")
            + (request.DueOn is { } due ? $"\nBy {due:dd MMM yyyy}." : string.Empty),
            route: request.Route, recordId: request.RecordId, userId: userId, ct: ct);

        // Adding the request and the one save happen together here, after the notification call.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success(verification.Id);
    }
}
