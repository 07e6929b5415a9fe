namespace Lornelor.Domain.Enums;

/// <summary>
/// Whether a row still has to be sent to the central copy. New and changed rows are Pending.
/// </summary>
public enum SyncStatus
{
    Synced = 0,
    Pending = 1,
    Draft = 2
}
