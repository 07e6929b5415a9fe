using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Rename, retype, re-describe or (de)activate an item group.
/// </summary>
public record UpdateItemGroupCommand(Guid Id, string Name, bool IsService, string? Description, bool IsActive)
    : IRequest<Result>;
