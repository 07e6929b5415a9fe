using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Edits a Draft sales invoice cart-wide — header, tax block, FBR fields, and the line
/// set — through the same shortage ladder the full path uses. What this handler <b>does
/// not</b> do is the drafting: the caller resolved each product, picked the tax components
/// (an exempt component carries the reason under its own code, so resolution stays with
/// the caller) and computed every amount. Re-parenting other master data happens through
/// the dedicated commands.
/// <para>Drafting-only: the moment the voucher leaves Draft the saga owns it and there
/// is no concurrency token, so the inventory impact of some other save can no longer be
/// prevented. <see cref="SaveAsDraft"/> keeps the draft's own flag.</para>
/// </summary>
public record UpdateFullSalesInvoiceDraftCommand(
    Guid InvoiceId,
    Guid CustomerId,
    Guid WarehouseId,
    IReadOnlyList<DocumentLineInput> Lines,
    decimal SalesTaxAmount = 0,
    decimal FurtherTaxAmount = 0,
    decimal FedPayableAmount = 0,
    decimal AdvanceTaxAmount = 0,
    decimal DiscountAmount = 0,
    decimal SalesTaxPercent = 0,
    decimal FurtherTaxPercent = 0,
    decimal FedPercent = 0,
    decimal AdvanceTaxPercent = 0,
    decimal DiscountPercent = 0,
    DateTime? DueDate = null,
    InvoicePaymentMode? PaymentMode = null,
    bool PostToFbr = false,
    FbrInvoiceOptions? FbrOptions = null,
    IReadOnlyList<FbrLineItemInput>? FbrLines = null,
    bool SaveAsDraft = true,
    /// <summary>Re-set — a draft is what a recurring template becomes first.</summary>
    RecurringInvoiceInput? Recurring = null,
    /// <summary>Re-set — service charge and header PTV.</summary>
    SalesInvoiceExtrasInput? Extras = null)
    : IRequest<Result<SalesInvoiceDto>>, IAffectsDashboardStats, INeedsApproval
{
    /// <summary>Approval is needed only when this edit posts the invoice; a save
    /// that keeps it a draft needs none.</summary>
    ApprovalTicket? INeedsApproval.Approval => !SaveAsDraft
        ? new ApprovalTicket(
            "sales-invoice", ApprovalAction.Create,
            ApprovalDocuments.LinesTotal(Lines) + SalesTaxAmount + FurtherTaxAmount
                + FedPayableAmount + AdvanceTaxAmount - DiscountAmount,
            $"{Lines.Count} line(s)",
            TargetId: InvoiceId, CustomerId: CustomerId)
        {
            Lookup = async (db, ct) =>
            {
                // Only the number column is projected, so no invoice entity is loaded for the
                // approval. If no invoice has this Id, FirstOrDefaultAsync yields the default for
                // the column's type instead of throwing. The approval still goes ahead on the
                // command's own figures.
                var number = await db.SalesInvoices
                    .Where(i => i.Id == InvoiceId)
                    .Select(i => i.InvoiceNumber).FirstOrDefaultAsync(ct);

                // Only the invoice number is looked up here. The other two facts stay null, and
                // the amount shown for approval comes from the command's lines, taxes and
                // discount, not from the stored invoice.
                return new ApprovalFacts(null, number, null);
            }
        }
        : null;
}
