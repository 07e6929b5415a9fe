/*
 * MediatR request with a brand's id, new name, description and optional active flag.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

public record UpdateBrandCommand(
    Guid Id,
    string Name,
    string Description,
    bool? IsActive
) : IRequest<Result>;
