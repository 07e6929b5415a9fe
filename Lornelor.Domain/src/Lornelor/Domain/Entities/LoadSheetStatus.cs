namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a load sheet stands. A new sheet is out on the road (Out, the default) until its
/// deliveries are entered and it comes back closed; a closed sheet reopened is out again.
/// The other names are the same states as the screens and handlers call them.
/// </summary>
public enum LoadSheetStatus
{
    Out = 0,
    Closed,
    Cancelled,
    Deleted = Cancelled,
    Open = Out,
    Loading = Out,
    Loaded = Out,
    Back = Closed
}
