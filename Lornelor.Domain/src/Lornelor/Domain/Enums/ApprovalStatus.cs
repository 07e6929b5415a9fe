namespace Lornelor.Domain.Enums;

/// <summary>
/// Where an approval request stands. A new request is Pending.
/// </summary>
public enum ApprovalStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
