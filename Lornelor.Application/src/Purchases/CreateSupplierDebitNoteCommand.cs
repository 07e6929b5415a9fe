/*
 * A MediatR request that records a supplier debit note and exposes, through explicit interface
 * members, the tax, approval and posting data that pipeline components read from it.
 */
using FluentValidation;

using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// مرتجع مشتريات دائن على المورد. <see cref="ReduceStock"/> ينقله إلى الأصناف
/// نفسها عبر <c>Lines</c>؛ من دون <c>Lines</c> يبقى المرتجع قيمياً خالصاً.
/// </summary>
public sealed record CreateSupplierDebitNoteCommand(
    Guid SupplierId,
    decimal Amount,
    DateTime? Date = null,
    string? Reason = null,
    decimal SalesTaxAmount = 0m,
    IReadOnlyList<DocumentLineInput>? Lines = null,
    bool ReduceStock = false,
    Guid? PurchaseInvoiceId = null,
    string? Memo = null,
    string? KeepNumber = null) : IRequest<Result<SupplierDebitNoteDto>>, IPostsToBooks, IAffectsDashboardStats, INeedsApproval, ICarriesTax
{
    /// <summary>
    /// Tax counts as carried only when SalesTaxAmount is strictly positive, so zero or negative
    /// values are treated as untaxed.
    /// </summary>
    bool ICarriesTax.CarriesTax => SalesTaxAmount > 0m;

    DateTime? ICarriesTax.TaxDate => Date;

    Guid? ICarriesTax.TaxSourceInvoiceId => PurchaseInvoiceId;

    /// <summary>
    /// The approval amount is gross: Amount 1000 plus SalesTaxAmount 140 gives 1140. A null Reason
    /// becomes an empty string.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        "debit-note",
        ApprovalAction.Create,
        Amount + SalesTaxAmount,
        Reason ?? "",
        Date,
        null,
        null,
        null,
        SupplierId);

    /// <summary>
    /// Shares Date with TaxDate, so a null Date leaves both unset.
    /// </summary>
    public DateTime? PostingDate => Date;
}
