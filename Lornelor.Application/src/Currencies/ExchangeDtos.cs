namespace Lornelor.Application.Features.Currencies;

// Exchange-difference "why" detail (explains one supplier+currency's number).
public sealed record ExchangePick(Guid SupplierId, string Currency);
/// <summary>
/// A positive Difference is a loss; zero or negative is a gain.
/// </summary>
public sealed record ExchangeDifferenceRow(
    Guid SupplierId, string SupplierName, string Currency,
    decimal ForeignBalance, decimal BookedRupees, decimal Rate,
    decimal RevaluedRupees, decimal Difference)
{
    /// <summary>Foreign balance ~zero means the bill is settled (realised).</summary>
    public bool IsRealised => Math.Abs(ForeignBalance) < 0.005m;
    /// <summary>
    /// Balances below 0.005 either way, such as 0.004 or -0.004, count as settled because they
    /// display as 0.00.
    /// </summary>
    public string KindText => IsRealised ? "Realised (settled)" : "Unrealised (still open)";
    /// <summary>
    /// A Difference of zero is not a loss, and ResultText prints it as "Gain 0.00".
    /// </summary>
    public bool IsLoss     => Difference > 0;
    /// <summary>Human label: Gain X / Loss Y for the difference.</summary>
    public string ResultText => Difference > 0
        ? $"Loss {Difference:N2}" : $"Gain {-Difference:N2}";
}

// Exchange-difference adjustments list (the rows it posted).
public sealed record ExchangeAdjustmentDto(
    Guid Id, string DocumentNumber, DateTime Date,
    string SupplierName, string Currency, decimal Rate,
    decimal ForeignBalance, decimal Amount, bool IsRealised)
{
    /// <summary>Human label: Gain X / Loss Y from the posted amount.</summary>
    public string ResultText => Amount > 0 ? $"Loss {Amount:N2}" : $"Gain {-Amount:N2}";
}
