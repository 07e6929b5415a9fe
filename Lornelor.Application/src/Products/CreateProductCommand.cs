/*
 * Describes a product to create as a MediatR request that returns a Result wrapping a Guid, and
 * marks it with IPostsToBooks and IAllOrNothing.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Products;

public record CreateProductCommand(
    string Code,
    string Name,
    string? Barcode = null,
    string? Description = null,
    Guid? CategoryId = null,
    Guid? BrandId = null,
    Guid? UnitId = null,
    decimal CostPrice = 0m,
    decimal SalePrice = 0m,
    decimal MinStock = 0m,
    decimal ReorderLevel = 0m,
    string? HsCode = null,
    string? TaxRate = null,
    string? UnitOfMeasure = null,
    string? SaleType = null,
    Guid? OpeningWarehouseId = null,
    decimal? OpeningQuantity = null,
    decimal? OpeningUnitCost = null,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null,
    decimal? RetailPrice = null,
    bool IsService = false,
    bool KeepUnit = false) : IRequest<Result<Guid>>, IPostsToBooks, IAllOrNothing
{
    /// <summary>
    /// Returns null for every instance, and no parameter feeds it, so this command never supplies
    /// its own posting date.
    /// </summary>
    public DateTime? PostingDate => null;
}
