using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Effective role and permissions of a principal in one shop.
/// </summary>
/// <param name="Role">The principal's role.</param>
/// <param name="Permissions">Comma-separated permission entries.</param>
/// <param name="ShopRoleId">The shop's role record, if any.</param>
/// <param name="PartyLimitsJson">The party limits as JSON, if any.</param>
public sealed record EffectiveAccess(UserRole Role, string Permissions, Guid? ShopRoleId, string? PartyLimitsJson);
