/*
 * Answers a MediatR query for one product by id, scoped to the current company. The handler
 * resolves the company id first, then loads the non-deleted product with no change tracking. It
 * then runs separate reads for the product's stock quantities and, when its foreign keys are set,
 * its category and brand names. Everything is mapped into a ProductDto wrapped in a Result, and
 * each missing prerequisite returns a failure result instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Products;

public record GetProductByIdQuery(Guid Id) : IRequest<Result<ProductDto>>;

public sealed class GetProductByIdQueryHandler : IRequestHandler<GetProductByIdQuery, Result<ProductDto>>
{
    private readonly IApplicationDbContext _context;

    public GetProductByIdQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<ProductDto>> Handle(GetProductByIdQuery request, CancellationToken cancellationToken)
    {
        // Without a company id no query runs; the failure result comes from
        // TenantScope.MissingCompany.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ProductDto>();

        // Matching CompanyId as well as Id makes another company's product read as not found, just
        // like a deleted one.
        var product = await _context.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == request.Id && p.CompanyId == companyId && !p.IsDeleted, cancellationToken);
        if (product is null)
            return Result.Failure<ProductDto>("Product not found.");

        // Only quantities are fetched and they are summed in memory, so the row count stays
        // available too.
        var stockRows = await _context.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.ProductId == product.Id && !s.IsDeleted)
            .Select(s => s.Quantity)
            .ToListAsync(cancellationToken);

        string? categoryName = null;
        // A soft-deleted or absent category leaves categoryName null while CategoryId is still
        // returned.
        if (product.CategoryId is { } categoryId)
            categoryName = await _context.Categories.AsNoTracking()
                .Where(c => c.Id == categoryId && !c.IsDeleted)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(cancellationToken);

        string? brandName = null;
        // The brand lookup follows the same rule: a deleted or missing brand yields a null name.
        if (product.BrandId is { } brandId)
            brandName = await _context.Brands.AsNoTracking()
                .Where(b => b.Id == brandId && !b.IsDeleted)
                .Select(b => b.Name)
                .FirstOrDefaultAsync(cancellationToken);

        // The stock total is the sum of all rows, and the flag after SaleType is true whenever any
        // row exists: rows of 5 and -5 give a total of 0 but still true, and no rows give 0 and
        // false.
        return Result.Success(new ProductDto(
            product.Id,
            product.Code,
            product.Barcode,
            product.Name,
            product.Description,
            product.CategoryId,
            product.BrandId,
            product.UnitId,
            product.CostPrice,
            product.SalePrice,
            product.ImagePath,
            product.MinStock,
            product.ReorderLevel,
            product.IsActive,
            stockRows.Sum(),
            product.HsCode,
            product.TaxRate,
            product.UnitOfMeasure,
            product.SaleType,
            stockRows.Count > 0,
            product.SroScheduleNo,
            product.SroItemSerialNo,
            product.RetailPrice,
            product.IsService,
            product.SecondUnit,
            product.SecondUnitFactor,
            product.ItemGroup,
            UpdateProductCommandHandler.StampOf(product))
        {
            AwaitingApproval = product.AwaitingApproval,
            Alias = product.Alias,
            PrintName = product.PrintName,
            DefaultSupplierId = product.DefaultSupplierId,
            SalesAccountCode = product.SalesAccountCode,
            PurchaseAccountCode = product.PurchaseAccountCode,
            ParentProductId = product.ParentProductId,
            VariantSize = product.VariantSize,
            VariantColour = product.VariantColour,
            MinSalePrice = product.MinSalePrice,
            IsBlocked = product.IsBlocked,
            TracksBatches = product.TracksBatches,
            TracksSerials = product.TracksSerials,
            FedPerUnit = product.FedPerUnit,
            FedDescription = product.FedDescription,
            CategoryName = categoryName,
            BrandName = brandName
        });
    }
}
