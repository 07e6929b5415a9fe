/*
 * Immutable record pairing a string Id with a display Name, compared by value.
 */
namespace Lornelor.Application.Features.Sales;

public sealed record InvoiceFilterOptionDto(string Id, string Name);
