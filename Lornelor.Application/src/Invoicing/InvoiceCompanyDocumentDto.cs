/*
 * Immutable positional record of ten strings describing a company: names, slogan, contact details,
 * address text and currency symbol.
 */
namespace Lornelor.Application.Features.Invoicing;

public record InvoiceCompanyDocumentDto(
    string Name,
    string TradingName,
    string Slogan,
    string NTN,
    string GSTNumber,
    string Phone,
    string Email,
    string Website,
    string AddressText,
    string CurrencySymbol);
