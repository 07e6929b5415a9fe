using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using MediatR;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Creates a complete sales invoice: the manual header + tax/discount totals,
/// an explicit warehouse, and OPTIONAL FBR e-invoicing (<see cref="PostToFbr"/>,
/// with <see cref="FbrOptions"/> and <see cref="FbrLines"/>).
/// </summary>
public record CreateFullSalesInvoiceCommand(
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
    DateTime? InvoiceDate = null,
    DateTime? DueDate = null,
    InvoicePaymentMode? PaymentMode = null,
    bool PostToFbr = false,
    FbrInvoiceOptions? FbrOptions = null,
    IReadOnlyList<FbrLineItemInput>? FbrLines = null,
    bool SaveAsDraft = false,
    RecurringInvoiceInput? Recurring = null,
    SalesInvoiceExtrasInput? Extras = null,
    string? InvoiceNumber = null,
    string? KeepNumber = null
    ) : IRequest<Result<SalesInvoiceDto>>, IAffectsDashboardStats, IPostsToBooks, ICarriesTax, INeedsApproval
{
    /// <summary>
    /// The one signal that this command fiscalises and so needs the company's tax
    /// registration: a party tax or an FBR submission. A plain invoice does not
    /// need the registration at all.
    /// </summary>
    bool ICarriesTax.CarriesTax => SalesTaxAmount > 0 || FurtherTaxAmount > 0 || FedPayableAmount > 0 || AdvanceTaxAmount > 0
        || PostToFbr;

    /// <summary>
    /// The tax date, the posting date and the approval ticket's date all read the same InvoiceDate,
    /// so changing which date the invoice carries moves all three together. When no invoice date is
    /// given, each of them is null; this command picks no default date itself.
    /// </summary>
    DateTime? ICarriesTax.TaxDate => InvoiceDate;

    // ---- INeedsApproval: a saved draft is not posted, and so is not governed. ----
    ApprovalTicket? Lornelor.Application.Features.Vouchers.INeedsApproval.Approval => SaveAsDraft
        ? null
        : new ApprovalTicket("sales-invoice", ApprovalAction.Post,
            ApprovalDocuments.LinesTotal(Lines) + SalesTaxAmount + FurtherTaxAmount
                + FedPayableAmount + AdvanceTaxAmount - DiscountAmount,
            $"{Lines.Count} line(s)", InvoiceDate, null, null, CustomerId);

    /// The invoice's posting date is its invoice date.
    public DateTime? PostingDate => InvoiceDate;
}
