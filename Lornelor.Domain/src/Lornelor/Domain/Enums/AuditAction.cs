/*
 * Names the actions an audit row can log; the past-tense and other alternate names share their
 * value with a base action.
 */
namespace Lornelor.Domain.Enums;

/// <summary>
/// What an audit-trail row records.
/// </summary>
public enum AuditAction
{
    /// <summary>
    /// Being 0, Other is what an action left unset reads as.
    /// </summary>
    Other = 0,
    Create,
    Update,
    Delete,
    Void,
    Cancelled,
    Print,
    Exported,
    Download,
    Login,
    Logout,
    Permissions,
    RoleChange,
    AccessChanged,
    Status,
    VerificationSent,
    BackedUp,
    Restored,
    Created = Create,
    Updated = Update,
    Deleted = Delete,
    Printed = Print,
    Permission = Permissions,
    PermissionChange = Permissions
}
