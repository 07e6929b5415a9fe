/*
 * Request naming one item group to soft-delete; its handler returns a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

public record DeleteItemGroupCommand(Guid Id) : IRequest<Result>;
