/*
 * Declares a parameterless MediatR query returning a list of product DTOs.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Products;

public record GetProductsQuery : IRequest<Result<IReadOnlyList<ProductDto>>>;
