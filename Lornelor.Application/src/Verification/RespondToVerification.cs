/*
 * Three handlers cover the rest of a verification request's life: the addressee answers it, and
 * the sender can buzz the addressee or take the request back. Each handler follows the same steps.
 * It resolves the tenant company, loads the request by Id within that company, checks that the
 * caller has the right role, and requires the request to still be Pending. It then changes the
 * entity with the current user's id as the actor and saves once at the end. Responding and buzzing
 * also send a notification to the other party before that save.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// Comment is required only when Verified is false; on a verified answer it is optional and is
/// shown to the sender if given.
/// </summary>
public sealed record RespondToVerificationCommand(Guid Id, bool Verified, string? Comment) : IRequest<Result>;

/// <summary>Verified, or sent back with what is wrong. Only the addressee can answer.</summary>
public sealed class RespondToVerificationCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    Notifier notifier) : IRequestHandler<RespondToVerificationCommand, Result>
{
    public async Task<Result> Handle(RespondToVerificationCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Filtering on CompanyId as well as Id means an id that belongs to another company reads
        // as "Not found.".
        var v = await db.VerificationRequests.FirstOrDefaultAsync(
            x => x.Id == request.Id && x.CompanyId == companyId, ct);
        if (v is null) return Result.Failure("Not found.");
        if (v.ToUserId != currentUser.UserId) return Result.Failure("Only the person it was sent to can answer it.");
        // Only Pending requests can change, so a second answer, or an answer after a cancel, is
        // refused here.
        if (v.Status != VerificationStatus.Pending) return Result.Failure("It has already been answered.");

        // Sending back needs a non-blank comment so the sender learns what to change; verifying
        // does not.
        if (!request.Verified && string.IsNullOrWhiteSpace(request.Comment))
            return Result.Failure("Say what needs to change.");

        var userId = currentUser.UserId!.Value.ToString();
        v.Respond(request.Verified, request.Comment, userId);

        // Trim drops the stray space when kind or number is empty, e.g. kind "Quote" with an empty
        // number gives "Quote".
        var what = $"{v.DocumentKind} {v.DocumentNumber}".Trim();
        // Goes to the sender, with the verifier's name and the outcome, e.g. "… verified Quote
        // Q-12.", plus the trimmed comment on a new line if one was given.
        await notifier.NotifyAsync(companyId, v.FromUserId,
            request.Verified ? $"{what} verified" : $"{what} needs changes",
            $"{v.ToName} {(request.Verified ? "verified" : "sent back")} {what}."
            + (string.IsNullOrWhiteSpace(request.Comment) ? string.Empty : "\n" + request.Comment.Trim()),
            route: v.Route, recordId: v.RecordId, userId: userId, ct: ct);

        // Saves the Respond change in the one call at the end, with the same user id used as the
        // actor throughout.
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}

/// <summary>Ping the person waiting, again.</summary>
public sealed record BuzzVerificationCommand(Guid Id) : IRequest<Result>;

public sealed class BuzzVerificationCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    Notifier notifier) : IRequestHandler<BuzzVerificationCommand, Result>
{
    public async Task<Result> Handle(BuzzVerificationCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var v = await db.VerificationRequests.FirstOrDefaultAsync(
            x => x.Id == request.Id && x.CompanyId == companyId, ct);
        if (v is null) return Result.Failure("Not found.");
        // Only the original sender may remind the addressee.
        if (v.FromUserId != currentUser.UserId) return Result.Failure("Only the sender can buzz.");
        if (v.Status != VerificationStatus.Pending) return Result.Failure("It has already been answered.");

        var userId = currentUser.UserId!.Value.ToString();
        var what = $"{v.DocumentKind} {v.DocumentNumber}".Trim();

        // Goes to the addressee with buzz set, and repeats the sender's original note when there
        // is one.
        await notifier.NotifyAsync(companyId, v.ToUserId,
            $"Buzz: {what} is waiting for you",
            $"{v.FromName} is waiting for you to verify {what}." + (v.Note is null ? string.Empty : "\nNote: " + v.Note),
            route: v.Route, recordId: v.RecordId, buzz: true, userId: userId, ct: ct);

        // Records the reminder on the request only after the notification call has returned.
        v.Reminded(userId);
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}

/// <summary>Take it back while nobody has answered.</summary>
public sealed record CancelVerificationCommand(Guid Id) : IRequest<Result>;

public sealed class CancelVerificationCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser) : IRequestHandler<CancelVerificationCommand, Result>
{
    public async Task<Result> Handle(CancelVerificationCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var v = await db.VerificationRequests.FirstOrDefaultAsync(
            x => x.Id == request.Id && x.CompanyId == companyId, ct);
        if (v is null) return Result.Failure("Not found.");
        // Only the sender can cancel, and the Pending check below keeps an answered request from
        // being withdrawn.
        if (v.FromUserId != currentUser.UserId) return Result.Failure("Only the sender can take it back.");
        if (v.Status != VerificationStatus.Pending) return Result.Failure("It has already been answered.");

        var userId = currentUser.UserId!.Value.ToString();
        v.Cancel(userId);
        await db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
