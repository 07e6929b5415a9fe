/*
 * Builds the product list for the active company, ordered by name. Handle first resolves the
 * company, then loads per-product stock totals, the company's products, and its category and brand
 * names in separate untracked queries. It joins these results in memory into ProductDto records.
 * If no company is active, it returns an empty success rather than a failure.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Products;

public sealed class GetProductsQueryHandler
    : IRequestHandler<GetProductsQuery, Result<IReadOnlyList<ProductDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetProductsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<ProductDto>>> Handle(
        GetProductsQuery request,
        CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // An empty list here is still a success, so callers see no products instead of an error.
        if (company is null)
            return Result.Success<IReadOnlyList<ProductDto>>(Array.Empty<ProductDto>());

        // Sums Quantity over the non-deleted stock rows of each product into a dictionary keyed by
        // product id; for example, rows of 5 and 3 for one product give 8.
        var stockTotals = await _context.ProductStocks
            .AsNoTracking()
            .Where(s => !s.IsDeleted)
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Qty, cancellationToken);

        var products = await _context.Products
            .AsNoTracking()
            .Where(p => p.CompanyId == company.Id && !p.IsDeleted)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);

        // Id-to-name lookups let each product's category and brand name be resolved in memory
        // rather than by one query per product.
        var categories = await _context.Categories
            .AsNoTracking()
            .Where(c => c.CompanyId == company.Id && !c.IsDeleted)
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
        var brands = await _context.Brands
            .AsNoTracking()
            .Where(b => b.CompanyId == company.Id && !b.IsDeleted)
            .ToDictionaryAsync(b => b.Id, b => b.Name, cancellationToken);

        // Capacity is preset to the product count because exactly one DTO is added per product.
        var dtos = new List<ProductDto>(products.Count);
        foreach (var p in products)
        {
            // A product with no stock rows gets a quantity of 0 and HasStockRecord false, while
            // one whose rows sum to 0 gets 0 with HasStockRecord true. CategoryName and BrandName
            // are null when the product has no id set, or when the id is missing from the lookups
            // because the category or brand is deleted or belongs to another company.
            dtos.Add(new ProductDto(
                p.Id,
                p.Code,
                p.Barcode,
                p.Name,
                p.Description,
                p.CategoryId,
                p.BrandId,
                p.UnitId,
                p.CostPrice,
                p.SalePrice,
                p.ImagePath,
                p.MinStock,
                p.ReorderLevel,
                p.IsActive,
                stockTotals.GetValueOrDefault(p.Id, 0m),
                p.HsCode,
                p.TaxRate,
                p.UnitOfMeasure,
                p.SaleType,
                HasStockRecord: stockTotals.ContainsKey(p.Id),
                SroScheduleNo: p.SroScheduleNo,
                SroItemSerialNo: p.SroItemSerialNo,
                RetailPrice: p.RetailPrice,
                IsService: p.IsService,
                SecondUnit: p.SecondUnit,
                SecondUnitFactor: p.SecondUnitFactor,
                ItemGroup: p.ItemGroup)
            {
                AwaitingApproval = p.AwaitingApproval,
                Alias = p.Alias,
                PrintName = p.PrintName,
                CategoryName = p.CategoryId is { } categoryId ? categories.GetValueOrDefault(categoryId) : null,
                BrandName = p.BrandId is { } brandId ? brands.GetValueOrDefault(brandId) : null,
                DefaultSupplierId = p.DefaultSupplierId,
                SalesAccountCode = p.SalesAccountCode,
                PurchaseAccountCode = p.PurchaseAccountCode,
                ParentProductId = p.ParentProductId,
                VariantSize = p.VariantSize,
                VariantColour = p.VariantColour,
                MinSalePrice = p.MinSalePrice,
                IsBlocked = p.IsBlocked,
                TracksBatches = p.TracksBatches,
                TracksSerials = p.TracksSerials,
                FedPerUnit = p.FedPerUnit,
                FedDescription = p.FedDescription,
                EditStamp = UpdateProductCommandHandler.StampOf(p),
            });
        }

        // Products keep the name order from the query, since the loop adds them in sequence.
        return Result.Success<IReadOnlyList<ProductDto>>(dtos);
    }
}
