/*
 * Reports the current sign-in safety: whether a code is needed on a new computer, the idle-lock
 * minutes, and whether the mailer can send codes. Needs a company in scope, and a group's own
 * setting wins over the shop's stored settings.
 */
using MediatR;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;

namespace Lornelor.Application.Features.Auth;

/// <summary>The shop's sign-in safety, or the group's when a group user asks (that overrides).</summary>
public sealed partial record GetSignInSafetyQuery() : IRequest<Result<SignInSafetyDto>>;

public sealed class GetSignInSafetyQueryHandler(
    ISettingsService settings, ILornelorMailer mailer, IApplicationDbContext db)
    : IRequestHandler<GetSignInSafetyQuery, Result<SignInSafetyDto>>
{
    public async Task<Result<SignInSafetyDto>> Handle(GetSignInSafetyQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany<SignInSafetyDto>();

        // A group's personal sign-ins use the group's setting, not each shop's.
        var clientId = CurrentCompanyAccessor.ClientId;
        if (clientId is { } group)
        {
            var g = await db.Clients.AsNoTracking()
                .Where(c => c.Id == group).Select(c => new { c.TwoStep, c.IdleLockMinutes })
                .FirstOrDefaultAsync(ct);
            // If the group row is missing, this falls through to the shop's settings.
            if (g is not null)
                return Result.Success(new SignInSafetyDto(g.TwoStep, g.IdleLockMinutes, mailer.IsSetUp));
        }

        // Only the exact string "on" turns the code check on.
        var twoStep = await settings.GetAsync("Security.TwoStep", "off", ct) == "on";
        // An unparsable value leaves idle at 0, and a negative one like "-5" is clamped to 0
        // below.
        int.TryParse(await settings.GetAsync("Security.IdleLockMinutes", "0", ct), out var idle);
        return Result.Success(new SignInSafetyDto(twoStep, Math.Max(0, idle), mailer.IsSetUp));
    }
}
