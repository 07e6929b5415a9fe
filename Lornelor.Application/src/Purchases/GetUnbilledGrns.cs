using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// A Goods Received Note line with no supplier bill yet.
/// </summary>
public record UnbilledGrnLineDto(Guid ProductId, decimal Quantity, decimal UnitPrice);

/// <summary>
/// A Goods Received Note that still has at least one line outside a supplier bill,
/// carrying only those unbilled lines.
/// </summary>
public record UnbilledGrnDto(
    Guid Id,
    string DocumentNumber,
    DateTime ReceivedDate,
    Guid WarehouseId,
    IReadOnlyList<UnbilledGrnLineDto> Lines)
{
    /// <summary>
    /// A display label that a dropdown can fall back on via <c>DisplayMemberPath="Text"</c>;
    /// leaving the member path unset would render the type name instead.
    /// </summary>
    public string Text => $"{DocumentNumber} · {ReceivedDate:dd MMM yyyy}";

    /// <summary>
    /// Replaces the record's generated member dump, so anything that calls ToString shows the same
    /// label as Text.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// For one supplier, asks for the received notes still holding unbilled lines, with the list
/// wrapped in a Result.
/// </summary>
public record GetUnbilledGrnsQuery(Guid SupplierId) : IRequest<Result<IReadOnlyList<UnbilledGrnDto>>>;
