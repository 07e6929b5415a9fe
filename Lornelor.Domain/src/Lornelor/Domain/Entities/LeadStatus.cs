namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a sales lead stands.
/// </summary>
public enum LeadStatus
{
    New,
    Won,
    Lost
}
