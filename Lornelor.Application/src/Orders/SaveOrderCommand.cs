/*
 * Describes a request to create or update an order, and through explicit interface members reports
 * whether it carries tax, which date tax rates use, and the approval details it is checked
 * against.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Orders;

public record SaveOrderCommand(
    Guid? Id,
    OrderKind Kind,
    Guid PartyId,
    DateTime OrderDate,
    DateTime? DueDate,
    string? Reference,
    string? Notes,
    IReadOnlyList<OrderLineInput> Lines,
    string? Number = null)
        : IRequest<Result<OrderDto>>, INeedsApproval, ICarriesTax
{
    bool ICarriesTax.CarriesTax => Lines.Any(l => l.TaxPercent > 0m);

    // Document day for resolving rates.
    DateTime? ICarriesTax.TaxDate => OrderDate;

    /// <summary>
    /// The amount is the gross total of the lines: quantity 2, rate 50 and tax 10 give 2 × 50 × 1.1
    /// = 110; with no Reference, three lines are labelled "3 line(s)".
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        ApprovalDocuments.OrderKey(Kind),
        Id is null ? ApprovalAction.Create : ApprovalAction.Update,
        Lines.Sum(l => l.Quantity * l.Rate * (1m + l.TaxPercent / 100m)),
        Reference ?? $"{Lines.Count} line(s)",
        OrderDate,
        Id,
        Number);
}
