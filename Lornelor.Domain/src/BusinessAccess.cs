using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A person's access to ONE business, within one account. The single place role and
/// access live. Removing a person soft-deletes this (IsDeleted — sync-safe; never a
/// hard delete).
/// </summary>
public sealed class BusinessAccess : BaseEntity
{
    private BusinessAccess() { }

    /// <summary>
    /// There is no deviceId parameter, so DeviceId keeps its empty default.
    /// </summary>
    public BusinessAccess(Guid clientId, Guid userId, Guid businessId,
        UserRole role, Guid? shopRoleId, string permissionsJson, string createdBy)
    {
        // Guid.Empty is rejected for all three keys, since an access row must point at a real
        // account, person and business.
        if (clientId == Guid.Empty) throw new ArgumentException("Account is required.", nameof(clientId));
        if (userId == Guid.Empty) throw new ArgumentException("Person is required.", nameof(userId));
        if (businessId == Guid.Empty) throw new ArgumentException("Business is required.", nameof(businessId));
        Id = Guid.NewGuid();
        ClientId = clientId; UserId = userId; BusinessId = businessId;
        Role = role; ShopRoleId = shopRoleId;
        // Blank permission JSON falls back to the role's default permissions.
        Permissions = string.IsNullOrWhiteSpace(permissionsJson) ? UserPermissions.GetDefaultPermissions(role) : permissionsJson;
        IsActive = true;
        CreatedBy = createdBy; ModifiedBy = createdBy;
    }

    public Guid ClientId { get; private set; }
    public Guid UserId { get; private set; }
    /// <summary>Row of the Business table this access grants.</summary>
    public Guid BusinessId { get; private set; }
    public UserRole Role { get; private set; }
    public Guid? ShopRoleId { get; private set; }
    public string Permissions { get; private set; } = string.Empty;
    /// <summary>Visibility per party type, e.g. {"customer":"assigned"}. Absent type → everyone with access.</summary>
    public string PartyLimitsJson { get; private set; } = "{}";
    public bool IsActive { get; private set; }

    public void SetRole(UserRole role, Guid? shopRoleId, string permissionsJson, string modifiedBy)
    {
        Role = role; ShopRoleId = shopRoleId;
        // Passing blank JSON resets to the new role's defaults. Passing existing JSON keeps custom
        // permissions even when the role changes.
        Permissions = string.IsNullOrWhiteSpace(permissionsJson) ? UserPermissions.GetDefaultPermissions(role) : permissionsJson;
        ModifiedBy = modifiedBy; ModifiedOn = DateTime.UtcNow;
    }

    public void SetPartyLimits(string json, string modifiedBy)
    {
        // Blank input is stored as "{}", which puts no party type under a limit.
        PartyLimitsJson = string.IsNullOrWhiteSpace(json) ? "{}" : json;
        ModifiedBy = modifiedBy; ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Activation is separate from IsDeleted. An inactive row stays in place.
    /// </summary>
    public void SetActive(bool active, string modifiedBy)
    {
        IsActive = active; ModifiedBy = modifiedBy; ModifiedOn = DateTime.UtcNow;
    }
}
