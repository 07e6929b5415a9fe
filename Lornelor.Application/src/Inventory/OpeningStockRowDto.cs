/*
 * Carries one opening stock entry as an immutable row: product and warehouse ids with their codes
 * and names, date, quantity, unit cost, value, and the credited account.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

public record OpeningStockRowDto(
    Guid Id, DateTime Date, Guid ProductId, string ProductCode, string ProductName,
    Guid WarehouseId, string WarehouseName, decimal Quantity, decimal UnitCost, decimal Value,
    string CreditAccountCode, string CreditAccountName);
