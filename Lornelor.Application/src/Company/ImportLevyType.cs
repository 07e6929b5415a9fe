using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// One import levy: its code and name, how it is treated, and its rates for commercial
/// importers and manufacturers.
/// </summary>
public sealed record ImportLevyType
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ImportLevyTreatment Treatment { get; init; }
    /// <summary>
    /// Either rate may be null, so a levy can lack a rate for one kind of importer.
    /// </summary>
    public decimal? CommercialRate { get; init; }
    public decimal? ManufacturerRate { get; init; }
}
