namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a project stands. A new project is Planned.
/// </summary>
public enum ProjectStatus
{
    Planned,
    Active,
    Completed,
    Cancelled
}
