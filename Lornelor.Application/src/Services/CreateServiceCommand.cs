/*
 * MediatR request that creates a named service with an optional description, sale price and
 * child-service components, answered by a Guid result.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Services;

public record ServiceComponentInput(Guid ChildServiceId, decimal? UnitPrice = null);

public record CreateServiceCommand(
    string Name,
    string? Description = null,
    decimal SalePrice = 0,
    IReadOnlyList<ServiceComponentInput>? Components = null) : IRequest<Result<Guid>>;
