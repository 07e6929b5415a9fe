/*
 * Request to search POS products by term within one warehouse.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Pos;

public record SearchPosProductsQuery(string SearchTerm, Guid WarehouseId) : IRequest<Result<IReadOnlyList<PosProductDto>>>;
