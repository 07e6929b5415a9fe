/*
 * MediatR request naming, by id, the warehouse to delete; it returns a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

public record DeleteWarehouseCommand(Guid Id) : IRequest<Result>;
