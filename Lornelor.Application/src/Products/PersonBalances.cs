using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Whether the item card may show the product's dealings with customers and suppliers. Both lists
/// name every party the item was sold to or bought from, so a role narrowed to some customers or
/// suppliers doesn't get them; purchase rates are costs, so a role that hides costs doesn't get the
/// purchases either.
/// </summary>
public static class PersonBalances
{
    /// <summary>True when the sales to customers may be shown.</summary>
    public static bool CanSell(bool hidesCosts) =>
        (RoleLimitsAccessor.Limits?.Customers.Access ?? PartyAccess.All) == PartyAccess.All;

    /// <summary>True when the purchases from suppliers (at their cost) may be shown.</summary>
    public static bool CanBuy(bool hidesCosts) =>
        !hidesCosts && (RoleLimitsAccessor.Limits?.Suppliers.Access ?? PartyAccess.All) == PartyAccess.All;
}
