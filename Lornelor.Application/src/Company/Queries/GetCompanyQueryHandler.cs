/*
 * Looks up the active company for the signed-in account and maps it into a CompanyDto wrapped in a
 * Result. A missing company becomes a failure result rather than an exception. Object storage is
 * used only to turn the stored logo path into an address.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Storage;

namespace Lornelor.Application.Features.Company.Queries;

/// <summary>
/// The signed-in business's profile. Blank text fields come back as empty strings; the logo's
/// address comes from <see cref="LogoUrlResolver"/>, never the stored path itself.
/// </summary>
public sealed class GetCompanyQueryHandler : IRequestHandler<GetCompanyQuery, Result<CompanyDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IObjectStorage _objectStorage;

    public GetCompanyQueryHandler(IApplicationDbContext context, IObjectStorage objectStorage)
    {
        _context = context;
        _objectStorage = objectStorage;
    }

    /// <summary>
    /// The request's own fields are never read; the answer depends only on which company
    /// CompanyContext finds for the context.
    /// </summary>
    public async Task<Result<CompanyDto>> Handle(GetCompanyQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // A null company means no business is tied to this sign-in, so the caller gets a failure
        // message and no DTO.
        if (company is null)
            return Result.Failure<CompanyDto>("No active company for this account. Please sign in again.");

        // The DTO is built by position, so these arguments must keep the order of CompanyDto's
        // parameters; two string fields swapped would still compile but land in the wrong
        // properties. Text fields not given a fallback here, such as the currency code and number
        // prefixes, pass through as stored.
        return Result.Success(new CompanyDto(
            company.Id,
            company.Name,
            company.TradingName ?? "",
            company.Slogan ?? "",
            company.NTN ?? "",
            company.CNIC ?? "",
            company.GSTNumber ?? "",
            company.RegistrationNumber ?? "",
            company.Phone ?? "",
            company.Mobile ?? "",
            company.Email ?? "",
            company.Website ?? "",
            company.AddressLine1 ?? "",
            company.AddressLine2 ?? "",
            company.City ?? "",
            company.State ?? "",
            company.PostalCode ?? "",
            company.Country ?? "",
            company.LogoPath ?? "",
            company.CurrencyCode,
            company.CurrencySymbol,
            company.DecimalPlaces,
            company.InventoryValuationMethod,
            company.InvoicePrefix,
            company.InvoiceNumberLength,
            company.PurchasePrefix,
            company.QuotationPrefix,
            company.PaymentPrefix,
            company.IsSetupComplete,
            company.SalesTaxRatePercent,
            LogoUrlResolver.Resolve(_objectStorage, company.LogoPath),
            company.LogoContentType,
            company.LogoUpdatedUtc));
    }
}
