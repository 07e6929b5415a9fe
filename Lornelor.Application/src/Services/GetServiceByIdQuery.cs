/*
 * MediatR query for one service by id, answered with a ServiceDto.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Services;

public record GetServiceByIdQuery(Guid Id) : IRequest<Result<ServiceDto>>;
