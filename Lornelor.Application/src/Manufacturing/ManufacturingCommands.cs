/*
 * Handles production orders through MediatR: listing a company's recent orders, planning a new
 * order, and issuing its materials from stock. Each handler first resolves the company from
 * TenantScope and fails early when none is set, then limits every lookup to that company's rows
 * that are not deleted. Planning stores the material list as JSON on the order without moving
 * stock. ProductionIssue later reads that JSON back and records one consumption movement per
 * material. The issue command carries its date as the posting date.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Manufacturing;

/// <summary>The company's most recent production orders, newest first.</summary>
public sealed record GetProductionOrdersQuery : IRequest<Result<IReadOnlyList<ProductionOrderDto>>>;

/// <summary>
/// Lists at most 300 orders, converting each one to a DTO.
/// </summary>
public sealed class GetProductionOrdersQueryHandler
    : IRequestHandler<GetProductionOrdersQuery, Result<IReadOnlyList<ProductionOrderDto>>>
{
    private readonly IApplicationDbContext db;

    public GetProductionOrdersQueryHandler(IApplicationDbContext db) => this.db = db;

    public async Task<Result<IReadOnlyList<ProductionOrderDto>>> Handle(GetProductionOrdersQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<ProductionOrderDto>>();

        // Orders on the same date are ranked by creation time, so the 300-row cap keeps the most
        // recently entered ones.
        var orders = await db.ProductionOrders.AsNoTracking()
            .Where(o => o.CompanyId == companyId && !o.IsDeleted)
            .OrderByDescending(o => o.Date).ThenByDescending(o => o.CreatedOn)
            .Take(300).ToListAsync(ct);

        var list = new List<ProductionOrderDto>();
        // Each DTO conversion is awaited in turn on the same db instance, not run in parallel.
        foreach (var order in orders)
            list.Add(await ManufacturingStore.ToDtoAsync(db, order, ct));
        return Result.Success<IReadOnlyList<ProductionOrderDto>>(list);
    }
}

/// <summary>Plan a manufacture run. Materials come from a BOM (scaled by how much is being
/// made) or are entered straight up. No stock moves until they are issued.</summary>
public sealed record CreateProductionOrderCommand(Guid? RecipeId, Guid ProductId,
    Guid WarehouseId, DateTime Date, decimal PlannedQuantity,
    IReadOnlyList<RecipeComponent>? Materials = null, decimal LabourCost = 0,
    decimal OverheadCost = 0, string? Notes = null,
    Guid? MaterialsWarehouseId = null) : IRequest<Result<ProductionOrderDto>>, INeedsApproval
{
    /// <summary>
    /// The approval amount is the labour plus overhead given in the request, before any recipe
    /// scaling or feature switch. Without notes the text is "Make " plus the quantity with no
    /// decimals and with group separators, e.g. "Make 1,500".
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new("production", ApprovalAction.Create,
        LabourCost + OverheadCost, Notes ?? $"Make {PlannedQuantity:N0}", Date);
}

public sealed class CreateProductionOrderCommandHandler
    : IRequestHandler<CreateProductionOrderCommand, Result<ProductionOrderDto>>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService currentUser;
    private readonly IDeviceService device;

    public CreateProductionOrderCommandHandler(IApplicationDbContext db,
        ICurrentUserService currentUser, IDeviceService device)
    {
        this.db = db; this.currentUser = currentUser; this.device = device;
    }

    public async Task<Result<ProductionOrderDto>> Handle(CreateProductionOrderCommand request, CancellationToken ct)
    {
        // Checks run in this order: permission, then company, then quantity, then warehouses, so a
        // user without permission is refused before any data is read.
        if (PermissionGuard.Deny(currentUser, "CanAdjustStock", "plan production") is { } denied)
            return Result.Failure<ProductionOrderDto>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<ProductionOrderDto>();
        if (request.PlannedQuantity <= 0) return Result.Failure<ProductionOrderDto>("Enter how much to make.");

        if (!await db.Warehouses.AnyAsync(w => w.Id == request.WarehouseId && w.CompanyId == companyId && !w.IsDeleted, ct))
            return Result.Failure<ProductionOrderDto>("Choose the warehouse it is made in.");

        // The materials warehouse is optional and only validated when one is supplied.
        if (request.MaterialsWarehouseId is { } fromId && !await db.Warehouses.AnyAsync(w
            => w.Id == fromId && w.CompanyId == companyId && !w.IsDeleted, ct))
            return Result.Failure<ProductionOrderDto>("Choose the warehouse the materials come from.");

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        // When the overheads feature is off, the order stores zero labour and overhead, whatever
        // the request or recipe gives.
        var overheadsOn = options.Features.MfgOverheads;

        var productId = request.ProductId;
        var labour = request.LabourCost;
        var overhead = request.OverheadCost;
        var factor = 1m;
        List<RecipeComponent> components;

        // A recipe replaces the requested product and costs. For example, a recipe making 10 with
        // labour 40, planned at 25, gives factor 2.5 and labour 100.00.
        if (request.RecipeId is { } recipeId)
        {
            var recipe = await db.Recipes.AsNoTracking().FirstOrDefaultAsync(r
                => r.Id == recipeId && r.CompanyId == companyId && !r.IsDeleted, ct);
            if (recipe is null) return Result.Failure<ProductionOrderDto>("Recipe not found.");
            productId = recipe.ProductId;
            factor = request.PlannedQuantity / recipe.OutputQuantity;
            components = ManufacturingStore.Components(recipe.ComponentsJson);
            labour = Math.Round(recipe.LabourCost * factor, 2);
            overhead = Math.Round(recipe.OverheadCost * factor, 2);
        }
        else
        {
            // Entered materials keep factor 1; lines with an empty product id or a quantity of
            // zero or less are dropped.
            components = (request.Materials ?? []).Where(m => m.ProductId != Guid.Empty && m.Quantity > 0).ToList();
            if (components.Count == 0)
                return Result.Failure<ProductionOrderDto>("Choose a recipe, or enter the materials.");
        }

        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p
            => p.Id == productId && p.CompanyId == companyId && !p.IsDeleted, ct);
        // Service products are rejected because the output goes into stock.
        if (product is null || product.IsService)
            return Result.Failure<ProductionOrderDto>("Choose the product to make (an item kept in stock).");

        // Materials still to be issued — wasted quantity included.
        var materials = components.Select(c => new ProductionMaterial(c.ProductId, c.Code, c.Name, c.Unit,
            Math.Round(c.WithWaste * factor, 4), 0, 0)).ToList();

        // The count ignores query filters and includes deleted orders, and it is not reset per
        // month. With 41 earlier orders the number ends in "-0042", after the order date written
        // as yyyyMM.
        var number = await db.ProductionOrders.IgnoreQueryFilters().CountAsync(o => o.CompanyId == companyId, ct);
        // Falls back to the username when there is no user id.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        var order = new ProductionOrder(companyId, $"MO-{request.Date:yyyyMM}-{number + 1:D4}", request.RecipeId,
            product.Id, product.Name, request.WarehouseId, request.Date, request.PlannedQuantity,
            System.Text.Json.JsonSerializer.Serialize(materials),
            overheadsOn ? labour : 0,
            overheadsOn ? overhead : 0,
            request.Notes, device.DeviceId, userId);
        order.SetMaterialsWarehouse(request.MaterialsWarehouseId, userId);
        db.ProductionOrders.Add(order);
        await db.SaveChangesAsync(userId, ct);

        return Result.Success(await ManufacturingStore.ToDtoAsync(db, order, ct));
    }
}

/// <summary>Withdraw an order's materials from stock at their average cost.</summary>
internal static class ProductionIssue
{
    /// <summary>
    /// For each material with a positive Required quantity, records a ProductionConsume movement of
    /// minus that quantity from the order's MaterialsFrom warehouse. It passes that warehouse's
    /// average cost, or 0 when there is no stock row. The line cost is the movement's IssueCost
    /// rounded to 2 places, and the returned total is the sum of those rounded costs.
    /// </summary>
    public static async Task<(List<ProductionMaterial> Materials, decimal Total)> IssueAsync(
        IInventoryService inventory, Guid companyId, ProductionOrder order, DateTime date, string userId, CancellationToken ct)
    {
        var materials = new List<ProductionMaterial>();
        decimal total = 0;

        foreach (var m in ManufacturingStore.Materials(order.MaterialsJson))
        {
            // Lines with nothing required stay in the list unchanged, so the list keeps its length
            // and order.
            if (m.Required <= 0) { materials.Add(m); continue; }
            var stock = (await inventory.GetStockByProductAsync(m.ProductId, ct))
                .FirstOrDefault(s => s.WarehouseId == order.MaterialsFrom);
            var result = await inventory.RecordMovementAsync(companyId, new StockMovementRequest(m.ProductId,
                order.MaterialsFrom, StockTransactionType.ProductionConsume, -m.Required,
                stock?.AverageCost ?? 0, DocumentReferenceType.ProductionOrder, order.Id,
                order.DocumentNumber, "Materials for " + order.DocumentNumber, Date: date), userId, ct);
            var cost = Math.Round(result.IssueCost, 2);
            total += cost;
            materials.Add(m with { Issued = m.Required, Cost = cost });
        }
        return (materials, total);
    }
}

/// <summary>
/// Issues an order's materials on the given date.
/// </summary>
public sealed record IssueProductionMaterialsCommand(Guid OrderId, DateTime Date)
    : IRequest<Result<ProductionOrderDto>>, IPostsToBooks
{
    /// <summary>
    /// This date is also the date the issue posts to the books.
    /// </summary>
    public DateTime? PostingDate => Date;
}
