/*
 * Saves the FBR API address and token, and optionally the petroleum levy setting, for the current
 * company. Only users with the company-management permission may do this. Inputs are trimmed, and
 * the address must pass FbrAddress.IsAllowed before anything is written. The keys are the ones
 * GetFbrSettingsQueryHandler reads.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

public record UpdateFbrSettingsCommand(string ApiUrl, string ApiToken, string? PetroleumLevyOn = null) : IRequest<Result>;

public sealed class UpdateFbrSettingsCommandHandler
    : IRequestHandler<UpdateFbrSettingsCommand, Result>
{
    private readonly ISettingsService _settings;
    private readonly ICurrentUserService _currentUser;

    public UpdateFbrSettingsCommandHandler(ISettingsService settings, ICurrentUserService currentUser)
    {
        _settings = settings;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateFbrSettingsCommand request, CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanManageCompany"))
            return Result.Failure("You do not have permission to update FBR settings.");

        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany();

        // Null input becomes empty, so the required-field checks report it instead of a null
        // dereference.
        var url = request.ApiUrl?.Trim() ?? string.Empty;
        var token = request.ApiToken?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(url))
            return Result.Failure("FBR API URL is required.");
        if (!FbrAddress.IsAllowed(url))
            return Result.Failure(FbrAddress.NotAllowedMessage);
        if (string.IsNullOrWhiteSpace(token))
            return Result.Failure("FBR API token is required.");

        try
        {
            await _settings.SetAsync("Fbr.ApiUrl", url, "FBR", cancellationToken);
            await _settings.SetAsync("Fbr.ApiToken", token, "FBR", cancellationToken);

            // Optional on purpose: saving the URL and token never touches the levy setting.
            if (request.PetroleumLevyOn is not null)
                await _settings.SetAsync(
                    "Fbr.PetroleumLevyOn",
                    FbrPetroleumLevy.Normalize(request.PetroleumLevyOn),
                    "FBR",
                    cancellationToken);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("company", StringComparison.OrdinalIgnoreCase))
        {
            // Only an InvalidOperationException whose message mentions "company" becomes the
            // missing-company failure; any other exception propagates to the caller.
            return TenantScope.MissingCompany();
        }

        return Result.Success();
    }
}
