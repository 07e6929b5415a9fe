/*
 * Holds a party name and two flags in init-only properties, written out by hand in the shape of a
 * positional record.
 */
namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Record equality compares all three properties by value.
/// </summary>
public sealed record LedgerDocument
{
    public LedgerDocument(string Party, bool Cancelled, bool EarlierVersion)
    {
        this.Party = Party;
        this.Cancelled = Cancelled;
        this.EarlierVersion = EarlierVersion;
    }

    public string Party { get; init; }

    public bool Cancelled { get; init; }

    public bool EarlierVersion { get; init; }

    /// <summary>
    /// Outputs come in constructor order, so deconstructing and passing the values back to the
    /// constructor rebuilds an equal record.
    /// </summary>
    public void Deconstruct(out string Party, out bool Cancelled, out bool EarlierVersion)
    {
        Party = this.Party;
        Cancelled = this.Cancelled;
        EarlierVersion = this.EarlierVersion;
    }
}
