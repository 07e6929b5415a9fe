namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Closing = balances at the date; Activity = movement inside the period.
/// </summary>
public enum TrialBalanceMode
{
    /// <summary>
    /// Closing is the zero value and so the default mode.
    /// </summary>
    Closing,
    Activity,
}
