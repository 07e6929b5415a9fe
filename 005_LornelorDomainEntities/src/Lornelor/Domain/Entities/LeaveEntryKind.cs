namespace Lornelor.Domain.Entities;

/// <summary>
/// What a leave row records.
/// </summary>
public enum LeaveEntryKind
{
    Leave,
    Credit,
    Debit,
    Deduct,
    Withdraw,
    Encashment,
    Adjustment,
    Correction
}
