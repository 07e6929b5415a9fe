/*
 * Holds a landed cost document and builds two display strings from its charges and purchases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain;

namespace Lornelor.Application.Features.Inventory;

public sealed record LandedCostDto(
   Guid Id, string DocumentNumber, DateTime Date, string? Notes,
   IReadOnlyList<LandedPurchaseDto> Purchases, IReadOnlyList<LandedCharge> Charges,
   IReadOnlyList<LandedAllocation> Allocation, decimal Total)
{
   /// <summary>
   /// Uses only the first charge with a supplier and adds the bill number when present; empty if no
   /// charge has one.
   /// </summary>
   public string OwedTo => Charges
      .Where(c => c.Supplier != null)
      .Select(c => "Owed to " + c.Supplier + (c.BillNumber == null ? "" : " (bill " + c.BillNumber + ")"))
      .FirstOrDefault() ?? string.Empty;
   /// <summary>
   /// Purchases P1 and P2 give "On P1, P2".
   /// </summary>
   public string BillsText => Purchases.Count == 0 ? string.Empty
      : "On " + string.Join(", ", Purchases.Select(p => p.DocumentNumber));
}
