namespace Lornelor.Application.Features.Fbr;

/// <summary>One FED annexure line; Fed is the quantity times the duty rate, rounded to whole units away from zero.</summary>
public sealed record FedAnnexLine(string Description, decimal Quantity, decimal Value, decimal DutyRate)
{
    /// <summary>
    /// For example, 2.5 × 3 = 7.5 gives 8, and −7.5 gives −8.
    /// </summary>
    public decimal Fed => Math.Round(Quantity * DutyRate, 0, MidpointRounding.AwayFromZero);
}
