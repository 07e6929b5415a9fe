using Lornelor.Application.Common;

using MediatR;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// The sales-force productivity report, grouped per route: how many
/// stores the route could have served, how many actually bought, and
/// the sales that came out of it.
/// </summary>
public sealed record GetProductivityQuery(DateTime From, DateTime To)
    : IRequest<Result<IReadOnlyList<ProductivityRowDto>>>;

/// <summary>One route's (or self-collection's) productivity figures.</summary>
/// <remarks>
/// Productivity = BuyingShops / Shops.
/// </remarks>
public sealed record ProductivityRowDto(
    string Name,
    bool IsRoute,
    int Shops,
    int BuyingShops,
    int Invoices,
    decimal Sales)
{
    /// <summary>BuyingShops / Shops, as a percentage (0-100).</summary>
    public decimal ProductivePercent =>
        Shops <= 0 ? 0 : Math.Round(BuyingShops * 100m / Shops, 1);

    /// <summary>Sales / Invoices (0 when the period has no invoices).</summary>
    public decimal AveragePerInvoice =>
        Invoices <= 0 ? 0 : Math.Round(Sales / Invoices, 2);
}
