namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a letter of credit stands. A new one is Open; once Closed it takes no more events.
/// </summary>
public enum LcStatus
{
    Open,
    Closed
}
