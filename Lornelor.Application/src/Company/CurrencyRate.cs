namespace Lornelor.Application.Features.Company;

/// <summary>
/// A currency the company can sell or buy in, and the rate to the local currency.
/// </summary>
public sealed record CurrencyRate
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Rate is zero when never set, and nothing here requires it positive.
    /// </summary>
    public decimal Rate { get; init; }
}
