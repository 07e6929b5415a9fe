namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a letter of credit stands. A new one is Open.
/// </summary>
public enum LcStatus
{
    Open
}
