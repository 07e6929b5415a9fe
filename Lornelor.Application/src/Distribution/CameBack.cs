/*
 * Data-only records: optional customer and invoice ids, a net amount, and product lines with
 * quantity and value.
 */
namespace Lornelor.Application.Features.Distribution;

internal sealed record CameBack(
    Guid? CustomerId,
    Guid? InvoiceId,
    decimal Net,
    IReadOnlyList<CameBackLine> Lines);

internal sealed record CameBackLine(Guid ProductId, decimal Quantity, decimal Value);
