/*
 * One warehouse's stock for an item, valued at quantity times average cost.
 */
using System;

namespace Lornelor.Application.Features.Products;

public sealed record ItemCardWarehouseDto(
    string Warehouse,
    decimal Quantity,
    decimal AverageCost)
{
    public decimal Value => Math.Round(Quantity * AverageCost, 2);
}
