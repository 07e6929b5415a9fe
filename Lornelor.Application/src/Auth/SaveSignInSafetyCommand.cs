using System.Globalization;
using MediatR;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Changes how your business signs in — code on a new computer, and how long it waits idle.
/// An owner with several shops can change every shop at once by switching to the whole group
/// (then it applies to everyone). Turning the code check ON is refused until LORNELOR
/// can email codes (its email set up), or nobody could ever sign in again.
/// </summary>
public sealed partial record SaveSignInSafetyCommand(bool TwoStep, int IdleLockMinutes) : IRequest<Result>;

public sealed class SaveSignInSafetyCommandHandler(
    ISettingsService settings, ICurrentUserService currentUser, ILornelorMailer mailer,
    IAuditService audit, IApplicationDbContext db)
    : IRequestHandler<SaveSignInSafetyCommand, Result>
{
    public async Task<Result> Handle(SaveSignInSafetyCommand request, CancellationToken ct)
    {
        // Permission is checked before tenant scope, so a user without it is refused even when no
        // company is resolved.
        if (PermissionGuard.Deny(currentUser, "CanManageCompany", "change sign-in safety") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // 0 means never lock, as the audit text below shows. Values outside 0–240 are refused
        // before anything is saved.
        if (request.IdleLockMinutes is < 0 or > 240)
            return Result.Failure("Lock after 0 (never) to 240 minutes.");
        // Only turning the check on needs mail. Turning it off is always accepted, so a business
        // without mail can still switch it off.
        if (request.TwoStep && !mailer.IsSetUp)
            return Result.Failure("LORNELOR can't email codes yet (its email isn't set up on the server). Ask LORNELOR support.");

        // A group user is already the group (TenantScope says so) — it owns every shop here,
        // so one save there covers them all.
        if (CurrentCompanyAccessor.ClientId is { } clientId)
        {
            // A group save overrides every shop's own settings when they are read back, so only
            // the owner may make it.
            if (!currentUser.IsOwner)
                return Result.Failure("Only the group's owner can change sign-in safety (it applies to every business).");
            var group = await db.Clients.FirstOrDefaultAsync(c => c.Id == clientId, ct);
            if (group is null) return Result.Failure("Group not found.");

            // The group row alone is changed. Each shop's own Security settings stay as they were.
            group.SetSignInSafety(request.TwoStep, request.IdleLockMinutes);
            await db.SaveChangesAsync(ct);
            await audit.LogAsync("Auth", "Account", clientId, AuditAction.Update,
                $"Sign-in safety (all businesses): code on a new computer {(request.TwoStep ? "on" : "off")}, " +
                $"lock after {(request.IdleLockMinutes == 0 ? "never" : request.IdleLockMinutes + " minutes idle")}", ct: ct);
            return Result.Success();
        }

        // These are the same keys and on/off strings that GetSignInSafetyQueryHandler reads back.
        await settings.SetAsync("Security.TwoStep", request.TwoStep ? "on" : "off", "Security", ct);
        // Invariant culture keeps the stored number parseable by that handler's int.TryParse.
        await settings.SetAsync("Security.IdleLockMinutes",
            request.IdleLockMinutes.ToString(CultureInfo.InvariantCulture), "Security", ct);
        await audit.LogAsync("Auth", nameof(Company), companyId, AuditAction.Update,
            $"Sign-in safety: code on a new computer {(request.TwoStep ? "on" : "off")}, " +
            $"lock after {(request.IdleLockMinutes == 0 ? "never" : request.IdleLockMinutes + " minutes idle")}", ct: ct);
        return Result.Success();
    }
}
