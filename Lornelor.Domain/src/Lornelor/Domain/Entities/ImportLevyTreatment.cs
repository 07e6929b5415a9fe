namespace Lornelor.Domain.Entities;

/// <summary>
/// How a levy paid at import is booked.
/// </summary>
public enum ImportLevyTreatment
{
    Stock,
    PaidAtImport,
    Withheld,
    Declared
}
