using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.CostCentres;

/// <summary>The machine's own clock, for a handler built without one.</summary>
internal sealed class SystemDateTimeProvider : IDateTimeProvider
{
    public static readonly SystemDateTimeProvider Instance = new();

    public DateTime UtcNow => DateTime.UtcNow;

    public DateTime LocalNow => DateTime.Now;
}
