/*
 * Pairs read-only lists of invoice filter options for customers and sellers.
 */
namespace Lornelor.Application.Features.Sales;

public sealed record InvoiceFilterOptionsDto(
    IReadOnlyList<InvoiceFilterOptionDto> Customers,
    IReadOnlyList<InvoiceFilterOptionDto> Sellers);
