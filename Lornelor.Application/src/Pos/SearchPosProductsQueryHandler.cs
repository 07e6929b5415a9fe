/*
 * Searches the active company's products for a point-of-sale lookup and returns each match with
 * its stock in the requested warehouse. With no active company the handler fails, and a term that
 * is blank after trimming yields an empty list. A term that PosScale.Read accepts as a scale label
 * is tried first. If a product matches it, that single product is returned with a computed scale
 * quantity. Otherwise exact code or barcode matches are placed ahead of name-ordered partial
 * matches, and stock for the whole list is read in one query.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using System.Linq.Expressions;

namespace Lornelor.Application.Features.Pos;

public sealed class SearchPosProductsQueryHandler : IRequestHandler<SearchPosProductsQuery, Result<IReadOnlyList<PosProductDto>>>
{
    private readonly IApplicationDbContext _context;
    public SearchPosProductsQueryHandler(IApplicationDbContext context) { _context = context; }

    public async Task<Result<IReadOnlyList<PosProductDto>>> Handle(SearchPosProductsQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null) return Result.Failure<IReadOnlyList<PosProductDto>>("Company setup is required.");

        // Trimming before the length check makes a term of only spaces count as empty.
        var term = request.SearchTerm.Trim();
        if (term.Length < 1) return Result.Success<IReadOnlyList<PosProductDto>>(Array.Empty<PosProductDto>());
        var termLower = term.ToLowerInvariant();

        var options = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        var till = options.Till;

        // a weighing-scale label. When the value is a price, the quantity is that
        // price divided by the item's own.
        if (PosScale.Read(term, till) is var (plu, value))
        {
            // The database filter only narrows the candidates to codes equal to the label's code
            // or ending in it without leading zeros, so "00123" also fetches "123" and "9123".
            // SameCode then picks the real match in memory.
            var stripped = plu.TrimStart('0');
            var weighed = await _context.Products.AsNoTracking()
                .Where(p => p.CompanyId == company.Id && p.IsActive && !p.IsDeleted
                         && (p.Code == plu || p.Code.EndsWith(stripped)))
                .ToListAsync(cancellationToken);
            var weighedProduct = weighed.FirstOrDefault(p => PosScale.SameCode(p.Code, plu));
            if (weighedProduct != null)
            {
                // For a price label, a value of 4.50 and a SalePrice of 3.00 give a quantity of
                // 1.5. A sale price of zero or less gives 0 instead of dividing.
                var quantity = till.ScaleValueIsPrice
                    ? (weighedProduct.SalePrice > 0
                        ? Math.Round(value / weighedProduct.SalePrice, 3)
                        : 0m)
                    : value;
                // When the product has no stock row in this warehouse, the default value is used.
                var stock0 = await _context.ProductStocks.AsNoTracking()
                    .Where(s => s.ProductId == weighedProduct.Id && s.WarehouseId == request.WarehouseId && !s.IsDeleted)
                    .Select(s => s.Quantity)
                    .FirstOrDefaultAsync(cancellationToken);
                // The scanned term fills the slot that the normal path fills with the product's
                // barcode.
                var hit = new PosProductDto(weighedProduct.Id, weighedProduct.Code, term, weighedProduct.Name,
                    weighedProduct.SalePrice, stock0, ScaleQuantity: quantity);
                return Result.Success<IReadOnlyList<PosProductDto>>([hit]);
            }
        }

        // an exact code or barcode match first — a scanned barcode is decisive
        var exact = await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == company.Id && p.IsActive && !p.IsDeleted
                     && ((p.Barcode != null && p.Barcode.ToLower() == termLower) || p.Code.ToLower() == termLower))
            .Take(5)
            .ToListAsync(cancellationToken);
        var more = await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == company.Id && p.IsActive && !p.IsDeleted
                     && (p.Name.ToLower().Contains(termLower) ||
                         p.Code.ToLower().Contains(termLower) ||
                         (p.Alias != null && p.Alias.ToLower().Contains(termLower)) ||
                         (p.Barcode != null && p.Barcode.ToLower().Contains(termLower))))
            .OrderBy(p => p.Name)
            .Take(25)
            .ToListAsync(cancellationToken);
        // Partial matches already in the exact list are dropped, and the total stays capped at 25.
        var products = exact.Concat(more.Where(p => exact.All(e => e.Id != p.Id))).Take(25).ToList();

        var productIds = products.Select(p => p.Id).ToList();
        // Rows are keyed by product id, so each product is expected to have at most one undeleted
        // stock row per warehouse.
        var stocks = await _context.ProductStocks.AsNoTracking()
            .Where(s => productIds.Contains(s.ProductId) && s.WarehouseId == request.WarehouseId && !s.IsDeleted)
            .ToDictionaryAsync(s => s.ProductId, s => s.Quantity, cancellationToken);

        // Products without a stock row get the default quantity.
        var result = products.Select(p => new PosProductDto(
            p.Id, p.Code, p.Barcode, p.Name, p.SalePrice,
            stocks.GetValueOrDefault(p.Id))).ToList();
        return Result.Success<IReadOnlyList<PosProductDto>>(result);
    }
}
