using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common;

/// <summary>
/// Role names as text: the fixed roles go by one tag each, whatever name a part of the product
/// uses for them ("Admin", "owner" and "Administrator" are one role).
/// </summary>
public static class Roles
{
    public const string Admin = "Administrator";
    public const string Manager = "Manager";
    public const string Salesman = "Salesman";
    public const string Cashier = "Cashier";

    /// <summary>
    /// The tag of a role name: a fixed role's canonical name, or the trimmed name itself for a
    /// business's own role. Blank gives an empty tag.
    /// </summary>
    public static string Tag(string? role)
    {
        var name = role?.Trim() ?? "";
        if (name.Length == 0) return "";
        if (!Enum.TryParse<UserRole>(name, ignoreCase: true, out var parsed) || int.TryParse(name, out _)) return name;
        return Tag(parsed) ?? name;
    }

    /// <summary>The tag of a fixed role; null for <see cref="UserRole.None"/>.</summary>
    public static string? Tag(UserRole role) => role switch
    {
        UserRole.Administrator => Admin,
        UserRole.Manager => Manager,
        UserRole.Salesman => Salesman,
        UserRole.Cashier => Cashier,
        _ => null,
    };

    /// <summary>True for the tag of the role that runs the business (its administrators).</summary>
    public static bool IsTenantAdmin(string? tag) => string.Equals(tag, Admin, StringComparison.Ordinal);
}
