/*
 * MediatR request with a category's id, new name, description and optional active flag.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

public record UpdateCategoryCommand(
    Guid Id,
    string Name,
    string Description,
    bool? IsActive
) : IRequest<Result>;
