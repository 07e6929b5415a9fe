namespace Lornelor.Application.Features.Company;

/// <summary>
/// A typed charge the bill allows: a description and the account it posts to.
/// </summary>
public sealed record BillChargeDefinition
{
    /// <summary>
    /// Both default to empty rather than null, so readers need no null check.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string AccountCode { get; init; } = string.Empty;
}
