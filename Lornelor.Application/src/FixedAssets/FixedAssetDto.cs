/*
 * Holds one fixed asset's figures and classification as a record, and derives display strings from
 * them in computed properties that System.Text.Json skips because they are marked JsonIgnore.
 */
using System.Text.Json.Serialization;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>A tracked business asset. Display text is precomputed here (<c>[JsonIgnore]</c>s).</summary>
public record FixedAssetDto(
    Guid Id,
    string Name,
    DateTime AcquisitionDate,
    decimal Cost,
    int UsefulLifeYears,
    decimal AccumulatedDepreciation,
    decimal BookValue,
    decimal MonthlyDepreciation,
    bool IsDisposed,
    FixedAssetGroup Group,
    string GroupName,
    string? Location = null,
    string? Department = null,
    string? Custodian = null,
    string? Code = null,
    DepreciationMethod Method = DepreciationMethod.StraightLine,
    decimal RatePercent = 0,
    decimal ResidualValue = 0,
    DateTime? DepreciatedThrough = null,
    DateTime? DisposedOn = null,
    string? SupplierName = null,
    bool CanDelete = false)
{
    /// <summary>
    /// A reducing-balance method always shows its rate, whatever the useful life; any other method
    /// with a life of zero or less reads "Not depreciated". The rate keeps up to two decimals, so
    /// 12.50 shows as "12.5%".
    /// </summary>
    [JsonIgnore]
    public string MethodText => Method == DepreciationMethod.ReducingBalance
        ? $"Reducing balance, {RatePercent:0.##}% a year"
        : UsefulLifeYears <= 0 ? "Not depreciated" : $"Straight line, {UsefulLifeYears} year(s)";

    /// <summary>
    /// Shows the month abbreviation and year of the through-date, formatted with the current
    /// culture.
    /// </summary>
    [JsonIgnore]
    public string DepreciatedText => DepreciatedThrough is { } d
        ? $"Depreciated to {d:MMM yyyy}" : "Not depreciated yet";

    /// <summary>Where it is kept, joined into one line.</summary>
    [JsonIgnore]
    public string Placement => string.Join(" · ",
        new[] { Location, Department, Custodian }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// True when at least one of Location, Department or Custodian is non-blank, because Placement
    /// joins only those.
    /// </summary>
    [JsonIgnore]
    public bool HasPlacement => Placement.Length > 0;
}
