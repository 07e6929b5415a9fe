namespace Lornelor.Application.Common.Interfaces;

public interface IDateTimeProvider
{
    /// <summary>
    /// LocalNow follows the machine's time zone and can differ between hosts; UtcNow does not.
    /// </summary>
    DateTime UtcNow { get; }

    /// <summary>The machine's local date and time.</summary>
    DateTime LocalNow { get; }
}
