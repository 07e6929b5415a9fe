/*
 * Saves the FBR sandbox token as a company setting, but only for a user with permission who is
 * working within a company.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

// The sandbox-only FBR token, stored apart from the Live token.
public sealed record SaveFbrSandboxTokenCommand(string Token) : IRequest<Result>;

public sealed class SaveFbrSandboxTokenCommandHandler(ISettingsService settings, ICurrentUserService currentUser)
    : IRequestHandler<SaveFbrSandboxTokenCommand, Result>
{
    public async Task<Result> Handle(SaveFbrSandboxTokenCommand request, CancellationToken ct)
    {
        if (!currentUser.HasPermission("CanManageCompany"))
            return Result.Failure("You do not have permission to update FBR settings.");

        // The company id is thrown away, so this only checks that a company is in scope before
        // anything is written.
        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany();

        // Whitespace is trimmed and a null token becomes an empty string, so a blank entry
        // overwrites any earlier token.
        await settings.SetAsync("Fbr.SandboxToken", request.Token?.Trim() ?? string.Empty, "FBR", ct);
        return Result.Success();
    }
}
