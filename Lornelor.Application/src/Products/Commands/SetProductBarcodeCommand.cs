using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Products.Commands;

/// <summary>
/// Sets the barcode of a product.
/// </summary>
public sealed record SetProductBarcodeCommand(
    Guid ProductId,
    string Barcode) : IRequest<Result>;
