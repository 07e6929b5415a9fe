/*
 * Carries a customer credit note request through MediatR, with optional lines, restocking, a
 * source invoice, tax and FBR flags. Its explicit interface members derive tax, approval and
 * posting details from the same fields.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Records a customer credit note.
/// </summary>
public record CreateCustomerCreditNoteCommand(
    Guid CustomerId,
    decimal Amount,
    DateTime? Date = null,
    string? Reason = null,
    decimal SalesTaxAmount = 0,
    IReadOnlyList<DocumentLineInput>? Lines = null,
    bool RestockItems = false,
    Guid? SalesInvoiceId = null,
    string? Memo = null,
    bool PostToFbr = false,
    bool DamagedGoods = false,
    string? KeepNumber = null)
    : IRequest<Result<CreateCustomerCreditNoteResult>>, IPostsToBooks, IAffectsDashboardStats,
        INeedsApproval, ICarriesTax
{
    /// <summary>
    /// Tax applies when sales tax is positive or FBR posting is requested. A note with zero tax but
    /// PostToFbr set still counts as carrying tax.
    /// </summary>
    bool ICarriesTax.CarriesTax => SalesTaxAmount > 0 || PostToFbr;
    DateTime? ICarriesTax.TaxDate => Date;
    Guid? ICarriesTax.TaxSourceInvoiceId => SalesInvoiceId;

    /// <summary>
    /// The approval amount is gross. An Amount of 1,000 with 170 sales tax asks approval for 1,170.
    /// A null reason becomes an empty description.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        Document: "credit-note",
        Action: ApprovalAction.Create,
        Amount: Amount + SalesTaxAmount,
        Description: Reason ?? "",
        Date: Date,
        CustomerId: CustomerId);

    /// <summary>
    /// The posting date is Date as given and can be null.
    /// </summary>
    public DateTime? PostingDate => Date;
}
