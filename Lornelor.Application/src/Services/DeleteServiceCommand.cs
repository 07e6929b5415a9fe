/*
 * MediatR request to delete the service with this id.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Services;

public record DeleteServiceCommand(Guid Id) : IRequest<Result>;
