/*
 * Looks up a customer's FBR registration type by NTN or CNIC. It first makes the same permission,
 * tenant, input and token checks as the active-taxpayer query. It then passes the trimmed number
 * and the token to the FBR invoice service and returns that result unchanged.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

public record CheckCustomerNtnQuery(string RegistrationNo) : IRequest<Result<string>>;

public sealed class CheckCustomerNtnQueryHandler(
    ISettingsService settings,
    ICurrentUserService currentUser,
    IFbrInvoiceService fbr) : IRequestHandler<CheckCustomerNtnQuery, Result<string>>
{
    public async Task<Result<string>> Handle(CheckCustomerNtnQuery request, CancellationToken cancellationToken)
    {
        // One of the four permissions is enough to proceed.
        if (!currentUser.HasPermission("CanCreateInvoice")
            && !currentUser.HasPermission("CanCreateCustomer")
            && !currentUser.HasPermission("CanEditCustomer")
            && !currentUser.HasPermission("CanManageCompany"))
            return Result.Failure<string>("You do not have permission to check customer NTN status.");

        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany<string>();

        // Null or blank input is rejected here and is never sent to FBR.
        var regNo = request.RegistrationNo?.Trim() ?? string.Empty;
        if (regNo.Length == 0)
            return Result.Failure<string>("Enter the customer's NTN or CNIC.");

        var apiToken = (await settings.GetAsync("Fbr.ApiToken", string.Empty, cancellationToken))?.Trim();
        if (string.IsNullOrWhiteSpace(apiToken))
            return Result.Failure<string>(
                "FBR token is not set. Open Company → FBR Settings and save the token first.");

        // Unlike the active-taxpayer check, no date is passed.
        return await fbr.GetRegistrationTypeAsync(apiToken, regNo, cancellationToken);
    }
}
