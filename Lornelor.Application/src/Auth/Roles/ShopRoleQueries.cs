using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>A business role: its screens (menus), its actions, its limits and whether it is in use.</summary>
public sealed record ShopRoleDto(Guid Id, string Name, IReadOnlyList<string> Menus, IReadOnlyList<string> Actions)
{
    public RoleLimits Limits { get; init; } = RoleLimits.None;
    public bool IsActive { get; init; } = true;
    public bool IsDeleted { get; init; }
}

/// <summary>Who holds which role in the current business.</summary>
public sealed record ShopRoleAssignmentDto(Guid UserId, Guid RoleId);

/// <summary>The business's roles; deleted ones too when asked, so they can be restored.</summary>
public sealed record GetShopRolesQuery(bool IncludeDeleted = false) : IRequest<Result<IReadOnlyList<ShopRoleDto>>>;

/// <summary>Each person's role in the current business.</summary>
public sealed record GetShopRoleAssignmentsQuery : IRequest<Result<IReadOnlyList<ShopRoleAssignmentDto>>>;

/// <summary>The signed-in person's own role here (null when they have none).</summary>
public sealed record GetMyShopRoleQuery : IRequest<Result<ShopRoleDto?>>;
