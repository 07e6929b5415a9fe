namespace Lornelor.Domain.Entities;

/// <summary>
/// What a leave row records.
/// </summary>
/// <remarks>The leave book reads the kinds the recording writes under its own names: a leave is
/// days taken (Debit), an encashment days withdrawn (Withdraw), and a correction, which may be
/// either sign, days credited (Credit, Adjustment).</remarks>
public enum LeaveEntryKind
{
    Leave,
    Correction,
    Deduct,
    Encashment,
    Debit = Leave,
    Credit = Correction,
    Adjustment = Correction,
    Withdraw = Encashment
}
