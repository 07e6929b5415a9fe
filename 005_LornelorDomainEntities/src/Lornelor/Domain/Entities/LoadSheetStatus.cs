namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a load sheet stands. A new sheet is Loading.
/// </summary>
public enum LoadSheetStatus
{
    Loading = 0,
    Loaded,
    Out,
    Back,
    Closed,
    Cancelled,
    Deleted,
    Open = Loading
}
