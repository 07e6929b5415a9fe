/*
 * Defines a snapshot of company settings and a parameterless MediatR request whose response is a
 * Result wrapping one CompanyDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company.Queries;

/// <summary>
/// Positional record, so two instances are equal when every field matches; the three logo fields
/// default to null, so callers may omit them.
/// </summary>
public record CompanyDto(
    Guid Id,
    string Name,
    string TradingName,
    string Slogan,
    string NTN,
    string CNIC,
    string GSTNumber,
    string RegistrationNumber,
    string Phone,
    string Mobile,
    string Email,
    string Website,
    string AddressLine1,
    string AddressLine2,
    string City,
    string State,
    string PostalCode,
    string Country,
    string LogoPath,
    string CurrencyCode,
    string CurrencySymbol,
    int    DecimalPlaces,
    ValuationMethod ValuationMethod,
    string InvoicePrefix,
    int    InvoiceNumberLength,
    string PurchasePrefix,
    string QuotationPrefix,
    string PaymentPrefix,
    bool   IsSetupComplete,
    decimal SalesTaxRatePercent,
    string? LogoUrl = null,
    string? LogoContentType = null,
    DateTime? LogoUpdatedUtc = null);

/// <summary>
/// Carries no data, so every instance is equal to every other.
/// </summary>
public record GetCompanyQuery : IRequest<Result<CompanyDto>>;
