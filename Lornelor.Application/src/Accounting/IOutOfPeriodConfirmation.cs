namespace Lornelor.Application.Features.Accounting;

/// <summary>Asks whether a date outside the period may be used.</summary>
public interface IOutOfPeriodConfirmation
{
    /// <summary>
    /// A false result means the date must not be used.
    /// </summary>
    Task<bool> AllowAsync(DateTime date, DateTime periodStart, DateTime periodEnd, CancellationToken cancellationToken);
}
