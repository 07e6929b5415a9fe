using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

// Resolves the salesman credited for an order: the invoice's own salesman,
// else the salesman of the customer's route, else the per-customer map saved
// in the company's commission settings.
internal sealed class SalesmanOf
{
    private readonly Dictionary<Guid, Guid?> _shopRoute;
    private readonly Dictionary<Guid, Guid?> _routeSalesman;
    private readonly Dictionary<Guid, Guid> _commission;

    private SalesmanOf(
        Dictionary<Guid, Guid?> shopRoute,
        Dictionary<Guid, Guid?> routeSalesman,
        Dictionary<Guid, Guid> commission)
    {
        _shopRoute = shopRoute;
        _routeSalesman = routeSalesman;
        _commission = commission;
    }

    public static async Task<SalesmanOf> LoadAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken ct)
    {
        // Customers without a route are left out, so RouteOf returns null for them, as it does for
        // unknown ids.
        var shopRoute = await db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.RouteId != null)
            .Select(c => new { c.Id, c.RouteId })
            .ToDictionaryAsync(c => c.Id, c => c.RouteId, ct);

        // Deleted routes are excluded. A customer on a deleted route, or on a route with no
        // salesman, falls through to the commission map.
        var routeSalesman = await db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted)
            .ToDictionaryAsync(r => r.Id, r => r.SalesmanId, ct);

        var cfg = await CompanyOptions.LoadAsync(db, companyId, ct);
        // When the settings hold no map, an empty one is used, so the last fallback yields null
        // rather than throwing.
        var commission = cfg.SalesCommission.CustomerSalesman
            ?? new Dictionary<Guid, Guid>();

        return new SalesmanOf(shopRoute, routeSalesman, commission);
    }

    public Guid? RouteOf(Guid? customerId) =>
        customerId is { } id ? _shopRoute.GetValueOrDefault(id) : null;

    // The invoice says who; an unset invoice falls back to the customer.
    public Guid? For(Guid? invoiceSalesman, Guid? customerId)
    {
        if (invoiceSalesman is not null)
            return invoiceSalesman;
        if (customerId is null)
            return null;

        // The route's salesman wins when it names one; otherwise the
        // per-customer commission map decides.
        var route = RouteOf(customerId);
        if (route is { } r && _routeSalesman.GetValueOrDefault(r) is { } viaRoute)
            return viaRoute;

        return _commission.TryGetValue(customerId.Value, out var viaCustomer)
            ? viaCustomer
            : null;
    }
}
