/*
 * Immutable product row for the POS; ScaleQuantity is optional and defaults to null.
 */
namespace Lornelor.Application.Features.Pos;

public sealed record PosProductDto(
    Guid Id,
    string Code,
    string Barcode,
    string Name,
    decimal SalePrice,
    decimal AvailableQty,
    decimal? ScaleQuantity = null);
