/*
 * MediatR request that replaces a service's name, description, sale price, active flag and
 * component list, found by id.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Services;

public record UpdateServiceCommand(
    Guid Id,
    string Name,
    string? Description = null,
    decimal SalePrice = 0,
    bool IsActive = true,
    IReadOnlyList<ServiceComponentInput>? Components = null) : IRequest<Result>;
