/*
 * MediatR request naming, by id, the unit to delete; it returns a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

public record DeleteUnitCommand(Guid Id) : IRequest<Result>;
