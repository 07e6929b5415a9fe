/*
 * MediatR request naming, by id, the category to delete; it returns a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

public record DeleteCategoryCommand(Guid Id) : IRequest<Result>;
