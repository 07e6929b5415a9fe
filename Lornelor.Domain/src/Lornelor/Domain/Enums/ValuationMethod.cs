namespace Lornelor.Domain.Enums;

/// <summary>
/// How stock is valued.
/// </summary>
public enum ValuationMethod
{
    WeightedAverage,
    Fifo,
    Average = WeightedAverage,
    FIFO = Fifo
}
