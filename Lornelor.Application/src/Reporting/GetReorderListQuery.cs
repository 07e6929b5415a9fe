/*
 * A MediatR request returning products to reorder, each row holding stock levels, supplier and
 * last cost.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

public sealed record ReorderRowDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal InStock,
    decimal ReorderLevel,
    decimal MinStock,
    decimal OrderQuantity,
    Guid? SupplierId,
    string SupplierName,
    decimal LastCost)
{
    /// <summary>
    /// Computed on each read; Math.Round uses banker's rounding, so 3 × 1.005 = 3.015 gives 3.02.
    /// </summary>
    public decimal OrderValue { get => Math.Round(OrderQuantity * LastCost, 2); }
}

public sealed record GetReorderListQuery() : IRequest<Result<IReadOnlyList<ReorderRowDto>>>;
