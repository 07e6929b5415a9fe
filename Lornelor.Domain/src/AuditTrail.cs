/*
 * Holds one audit record with fully public setters, so callers fill it field by field; UserId is
 * optional and User is a nullable link.
 */
namespace Lornelor.Domain.Entities;

public class AuditTrail : BaseEntity
{
    public string Action { get; set; } = string.Empty;
    public string EntityName { get; set; } = string.Empty;

    public Guid CompanyId { get; set; }

    public Guid? UserId { get; set; }
    public string? OldValues { get; set; }  // JSON
    public string? NewValues { get; set; }  // JSON
    public string IpAddress { get; set; } = string.Empty;
    public string? UserAgent { get; set; }
    public Guid EntityId { get; set; }

    public User? User { get; set; }
}
