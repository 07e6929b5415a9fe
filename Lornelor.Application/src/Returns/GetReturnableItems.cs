/*
 * Describes a sale document that a return can be built from, with per-line sold, returned and
 * remaining quantities, and decides when the bill's round-off joins the return.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Enums;
using MediatR;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Returns;

public record ReturnableLineDto(
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Sold,
    decimal Returned,
    decimal UnitPrice)
{
    /// <summary>
    /// Clamped at zero so over-returned lines show nothing left; Sold 5, Returned 7 gives 0, not
    /// -2.
    /// </summary>
    public decimal Returnable =>
        Math.Max(0, Sold - Returned);
}

public record ReturnSourceDto(
    Guid DocumentId,
    string DocumentNumber,
    DateTime DocumentDate,
    Guid? PartyId,
    string? PartyName,
    decimal SubTotal,
    decimal TaxTotal,
    decimal TotalAmount,
    bool IsCashSale,
    IReadOnlyList<ReturnableLineDto> Lines,
    decimal RoundOff = 0m)
{
    // The bill's round-off may be folded back in, but only once the return's
    // lines fully cover the bill.
    public decimal RoundOffFor(IEnumerable<(Guid ProductId, decimal Quantity)> quantities)
    {
        if (RoundOff == 0)
            return 0;

        var list = quantities.ToList();
        // Quantities for the same product are summed; the 0.00001 tolerance counts near-complete
        // sums as full, and a bill with no lines never gets its round-off.
        bool full = Lines.Count > 0 && Lines.All(l =>
            list.Where(q => q.ProductId == l.ProductId).Sum(q => q.Quantity) + 0.00001m >= l.Returnable);
        return full ? RoundOff : 0;
    }
}
