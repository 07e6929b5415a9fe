/*
 * Holds a login account of a company: a stored password hash, name and profile image, role and
 * permissions, an active flag and lock-out fields with a lock expiry. Every property has a public
 * setter and no checks, so the class itself enforces no rules on their values.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public class User : BaseEntity
{
    public Guid CompanyId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? ProfileImage { get; set; }
    public UserRole Role { get; set; }
    public Permission Permissions { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginDate { get; set; }
    public int LoginAttempts { get; set; }
    public bool IsLocked { get; set; }
    public DateTime? LockedUntil { get; set; }

    // Navigation properties
    public Company Company { get; set; } = null!;
    public ICollection<AuditTrail> AuditTrails { get; set; } = new List<AuditTrail>();
}
