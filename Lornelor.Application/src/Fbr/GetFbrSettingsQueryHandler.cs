/*
 * Returns the FBR settings to a user who may either manage the company or create invoices, as long
 * as a current company can be found. It reads the API address, token, petroleum levy setting and
 * sandbox token from the settings store. Users without the management permission get the
 * configured flag, levy setting and fixed endpoints, but blanks in place of the address and both
 * tokens.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

public sealed class GetFbrSettingsQueryHandler
    : IRequestHandler<GetFbrSettingsQuery, Result<FbrSettingsDto>>
{
    private readonly ISettingsService _settings;
    private readonly ICurrentUserService _currentUser;

    public GetFbrSettingsQueryHandler(ISettingsService settings, ICurrentUserService currentUser)
    {
        _settings = settings;
        _currentUser = currentUser;
    }

    public async Task<Result<FbrSettingsDto>> Handle(GetFbrSettingsQuery request, CancellationToken cancellationToken)
    {

        // Allow management or invoice creation permissions
        bool canManage = _currentUser.HasPermission("CanManageCompany");
        bool canCreateInvoice = _currentUser.HasPermission("CanCreateInvoice");
        // Either permission is enough; the failure happens only when the user has neither.
        if (!canManage && !canCreateInvoice)
            return Result.Failure<FbrSettingsDto>("You do not have permission to view FBR settings.");
        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany<FbrSettingsDto>();
        // A null from the store becomes an empty string, so neither the blank checks nor the DTO
        // ever see null.
        var url = await _settings.GetAsync("Fbr.ApiUrl", string.Empty, cancellationToken) ?? string.Empty;
        var token = await _settings.GetAsync("Fbr.ApiToken", string.Empty, cancellationToken) ?? string.Empty;
        // Configured needs both values non-blank; for example, a saved URL with a whitespace-only
        // token gives false.
        var configured = !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(token);
        // The raw stored value, or "Direct Sale" when nothing is stored, is passed through
        // FbrPetroleumLevy.Normalize before it is returned.
        var levyOn = FbrPetroleumLevy.Normalize(
            await _settings.GetAsync("Fbr.PetroleumLevyOn", "Direct Sale", cancellationToken));

        var sandboxToken = await _settings.GetAsync("Fbr.SandboxToken", string.Empty, cancellationToken)
                           ?? string.Empty;
        if (!canManage)
        {
            // The saved URL and tokens are private to administrators; everyone else
            // gets only the derived facts.
            return Result.Success(new FbrSettingsDto(
                string.Empty, string.Empty,
                "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata_sb",
                "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata",
                configured, levyOn, ""));
        }

        // These endpoints are the same fixed values given to non-managers above; they are not read
        // from settings.
        const string sandbox = "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata_sb";
        const string production = "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata";

        // The arguments follow the DTO's order: saved URL, token, sandbox endpoint, production
        // endpoint, configured flag, levy setting, sandbox token.
        return Result.Success(new FbrSettingsDto(url, token, sandbox, production, configured, levyOn, sandboxToken));
    }
}
