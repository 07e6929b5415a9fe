namespace Lornelor.Domain.Enums;

/// <summary>
/// Where a trading document stands. A new document is a Draft; confirming it posts it; cancelling
/// or voiding it takes it off the books.
/// </summary>
public enum DocumentStatus
{
    Draft = 0,
    Confirmed = 1,
    Uploaded = 2,
    External = 3,
    Cancelled = 4,
    Posted = Confirmed,
    Final = Confirmed,
    Active = Confirmed,
    Submitted = Confirmed,
    Void = Cancelled,
    Voided = Cancelled,
    Rejected = Cancelled
}
