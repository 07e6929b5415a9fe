/*
 * Answers whether a registration number is on FBR's active taxpayer list. The handler refuses the
 * request unless the user, tenant company, input and stored API token all pass checks, then
 * returns the FBR invoice service's result. Parse separately turns a response body into true
 * (active), false (inactive) or null (unknown).
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

public record CheckActiveTaxpayerQuery(string RegistrationNo, DateTime Date) : IRequest<Result<string>>;

public sealed class CheckActiveTaxpayerQueryHandler(
    ISettingsService settings,
    ICurrentUserService currentUser,
    IFbrInvoiceService fbr) : IRequestHandler<CheckActiveTaxpayerQuery, Result<string>>
{
    public async Task<Result<string>> Handle(CheckActiveTaxpayerQuery request, CancellationToken cancellationToken)
    {
        // One of the four permissions is enough; the user is refused only when all four are
        // missing.
        if (!currentUser.HasPermission("CanCreateInvoice")
            && !currentUser.HasPermission("CanCreateCustomer")
            && !currentUser.HasPermission("CanEditCustomer")
            && !currentUser.HasPermission("CanManageCompany"))
            return Result.Failure<string>("You do not have permission to check a customer's ATL status.");

        // The company id is thrown away; only its presence matters.
        if (!TenantScope.TryGetCompanyId(out _))
            return TenantScope.MissingCompany<string>();

        // Null or whitespace-only input becomes empty so it fails the next check, and only the
        // trimmed value is sent on.
        var regNo = request.RegistrationNo?.Trim() ?? string.Empty;
        if (regNo.Length == 0)
            return Result.Failure<string>("Enter the customer's NTN or CNIC.");

        // The setting defaults to empty, so a missing token and a blank one both fail below.
        var apiToken = (await settings.GetAsync("Fbr.ApiToken", string.Empty, cancellationToken))?.Trim();
        if (string.IsNullOrWhiteSpace(apiToken))
            return Result.Failure<string>(
                "FBR token is not set. Open Company → FBR Settings and save the token first.");

        return await fbr.GetActiveTaxpayerStatusAsync(apiToken, regNo, request.Date, cancellationToken);
    }
}

/// <summary>Parses FBR Validate Active Taxpayer response bodies into ATL true/false/unknown.</summary>
public static class ActiveTaxpayerStatus
{
    public static bool? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            // A JSON array or scalar at the root has no status property, so the result is unknown.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;

            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The name match ignores case and surrounding spaces, so " Status " counts.
                if (!property.Name.Trim().Equals("status", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A status that is a number or null is skipped, and the search goes on to later
                // properties.
                if (property.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                    continue;

                // Only letters are kept, so "In-Active" and "In Active" both become "InActive".
                var compact = new string((property.Value.GetString() ?? string.Empty)
                    .Where(char.IsLetter)
                    .ToArray());

                if (compact.Equals("Active", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (compact.Equals("InActive", StringComparison.OrdinalIgnoreCase))
                    return false;

                // The first string status decides, so a value like "Suspended" returns unknown
                // without checking later properties.
                return null;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        return null;
    }
}
