using Lornelor.Domain.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Each entity starts with a new Guid Id, UTC created and modified stamps, not deleted, and
/// SyncStatus Pending.
/// </summary>
public abstract class BaseEntity
{
    protected BaseEntity()
    {
        Id = Guid.NewGuid();
        CreatedOn = DateTime.UtcNow;
        ModifiedOn = DateTime.UtcNow;
        IsDeleted = false;
        SyncStatus = SyncStatus.Pending;
    }

    public Guid Id { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Who performed the action, for the audit trail. Stamped by the entity
    /// constructor (the acting userId / "SYSTEM" / "WEBHOOK" / a client
    /// attribution string).
    /// </summary>
    public string CreatedBy { get; set; } = string.Empty;
    public string ModifiedBy { get; set; } = string.Empty;

    /// <summary>How the record was created — WEB / API / APP. Stamped at creation.</summary>
    public RequestChannel CreatedVia { get; set; }

    /// <summary>Channel of the most recent change — WEB / API / APP. Stamped at create and on every update.</summary>
    public RequestChannel ModifiedVia { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public string DeviceId { get; set; } = string.Empty;

    private readonly List<IDomainEvent> _domainEvents = [];
    public IReadOnlyCollection<IDomainEvent> DomainEvents => _domainEvents.AsReadOnly();

    /// <summary>
    /// Events pile up here until ClearDomainEvents is called.
    /// </summary>
    protected void AddDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);
    public void ClearDomainEvents() => _domainEvents.Clear();

    /// <summary>
    /// Returns 16 new random bytes on each call. They carry no ordering and only show that a value
    /// changed.
    /// </summary>
    public static byte[] CreateRowVersion() => Guid.NewGuid().ToByteArray();
}
