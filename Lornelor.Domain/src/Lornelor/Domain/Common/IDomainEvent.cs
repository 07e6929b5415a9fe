namespace Lornelor.Domain.Common;

/// <summary>
/// Something that happened to an entity. Each event carries its own id and the UTC time it
/// happened.
/// </summary>
public interface IDomainEvent
{
    Guid EventId { get; }
    DateTime OccurredOn { get; }
}
