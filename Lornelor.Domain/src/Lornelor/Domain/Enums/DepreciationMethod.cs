namespace Lornelor.Domain.Enums;

/// <summary>
/// How a fixed asset is depreciated.
/// </summary>
public enum DepreciationMethod
{
    StraightLine,
    ReducingBalance,
    Declining = ReducingBalance
}
