namespace Lornelor.Domain.Entities;

/// <summary>
/// How a sales scheme gives its benefit.
/// </summary>
public enum SchemeKind
{
    Percent,
    AmountOff,
    BuyXGetY,
    HeaderDiscount
}
