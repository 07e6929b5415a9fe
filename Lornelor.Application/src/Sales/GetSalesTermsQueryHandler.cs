/*
 * Builds the sales terms for a date and an optional customer: a product-to-price map taken from
 * active price lists, and a list of active sales schemes. The company id comes from TenantScope,
 * and the company's feature flags decide whether price lists, schemes and shop-type targeting are
 * used. Both sources are loaded, then filtered in memory by validity window and targeting through
 * the shared local helpers. The two results are returned together in one successful result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using S = Lornelor.Application.Features.Sales.SalesTermsStore;

namespace Lornelor.Application.Features.Sales;

public sealed class GetSalesTermsQueryHandler : IRequestHandler<GetSalesTermsQuery, Result<SalesTermsDto>>
{
    private readonly IApplicationDbContext _db;
    public GetSalesTermsQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Result<SalesTermsDto>> Handle(GetSalesTermsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<SalesTermsDto>();

        var features = (await CompanyOptions.LoadAsync(_db, companyId, ct)).Features;
        // The time of day is dropped, so the validity-window checks compare calendar days only.
        var date = request.Date.Date;
        // Shop-type targeting counts only when both distribution flags are on; otherwise any
        // stored shop-type lists are ignored and only customer ids target an entry.
        var byType = features.Distribution && features.DistShopTypes;

        string? shopType = null;
        // The shop type is looked up only when it can matter; an unknown customer id leaves it
        // null, so only id-targeted or untargeted entries can apply.
        if (byType && request.CustomerId is { } cid)
        {
            shopType = await _db.Customers.AsNoTracking()
                .Where(c => c.Id == cid).Select(c => c.ShopType).FirstOrDefaultAsync(ct);
        }

        // Empty targeting = all; otherwise the customer or its shop type must be targeted.
        bool Applies(List<Guid> ids, string typesJson)
        {
            var types = byType ? S.Types(typesJson) : new List<string>();
            if (ids.Count == 0 && types.Count == 0) return true;
            if (request.CustomerId is { } id && ids.Contains(id)) return true;
            return shopType != null && types.Contains(shopType, StringComparer.OrdinalIgnoreCase);
        }

        // Customer-targeted = 2, otherwise targeted = 1, untargeted = 0.
        int Specificity(List<Guid> ids, string typesJson)
        {
            if (request.CustomerId is { } id && ids.Contains(id)) return 2;
            // A list that names other customers, or only shop types, scores 1 even when it applies
            // through this customer's shop type.
            return ids.Count != 0 || (byType && S.Types(typesJson).Count != 0) ? 1 : 0;
        }

        // Qualifying price lists per product: company + validity-window + Active; ascending specificity
        // so the most specific list is written last and wins.
        var prices = new Dictionary<Guid, decimal>();
        if (features.PriceLists)
        {
            var lists = await _db.PriceLists.AsNoTracking()
                .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive)
                .ToListAsync(ct);
            var applicable = lists
                .Where(p => S.InDates(p.ValidFrom, p.ValidTo, date))
                .Select(p => (ids: S.Ids(p.CustomerIdsJson), p.ShopTypesJson, items: S.Items(p.ItemsJson)))
                .Where(p => Applies(p.ids, p.ShopTypesJson))
                .OrderBy(p => Specificity(p.ids, p.ShopTypesJson));
            // Later lists overwrite earlier ones per product, so an untargeted list pricing a
            // product at 10 and a customer-targeted list pricing it at 8 give 8; equally specific
            // lists keep their loaded order.
            foreach (var p in applicable)
                foreach (var it in p.items)
                    prices[it.ProductId] = it.Price;
        }

        // Active sales schemes on the date, customer/shop-type-targeted (empty targeting = all).
        var schemes = new List<SalesSchemeDto>();
        if (features.SalesSchemes)
        {
            var db = await _db.SalesSchemes.AsNoTracking()
                .Where(s => s.CompanyId == companyId && !s.IsDeleted && s.IsActive)
                .ToListAsync(ct);
            // Names are fetched in one query for every loaded scheme, including ones later dropped
            // by date or targeting.
            var items = db.Where(s => s.ProductId is not null).Select(s => s.ProductId!.Value).ToList();
            var names = await _db.Products.AsNoTracking().Where(p => items.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            schemes = db
                .Where(s => SalesTermsStore.InDates(s.ValidFrom, s.ValidTo, date)
                    && Applies(S.Ids(s.CustomerIdsJson), s.ShopTypesJson))
                .Select(s => SalesTermsStore.ToDto(s, s.ProductId is { } id ? names.GetValueOrDefault(id) : null))
                .ToList();
        }

        return Result.Success(new SalesTermsDto(prices, schemes));
    }
}
