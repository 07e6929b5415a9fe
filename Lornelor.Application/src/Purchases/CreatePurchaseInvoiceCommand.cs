using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Create a <b>supplier bill</b> against a supplier. Raise it against a received GRN
/// (<c>GrnId</c>), or omit the GRN for a <b>direct bill</b> that carries its own lines.
/// The command holds the supplier business fields, the optional <c>WarehouseId</c>, and
/// the optional <c>Extras</c> block with further and advance tax.
/// </summary>
public record CreatePurchaseInvoiceCommand(
    Guid SupplierId,
    IReadOnlyList<DocumentLineInput> Lines,
    Guid? GrnId = null,
    decimal TaxAmount = 0m,
    DateTime? Date = null,
    string? SupplierBillNumber = null,
    DateTime? DueDate = null,
    string? Notes = null,
    string? DocumentNumber = null,
    string? Currency = null,
    decimal ExchangeRate = 0m,
    Guid? WarehouseId = null,
    string? SupplierFbrInvoiceNumber = null,
    string? KeepNumber = null,
    string? Tag = null,
    PurchaseBillExtras? Extras = null)
    : IRequest<Result<PurchaseDocumentDto>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing, INeedsApproval, ICarriesTax
{
    // The bill carries tax when it has a tax amount, or further or advance tax.
    bool ICarriesTax.CarriesTax =>
        TaxAmount > 0 || Extras?.FurtherTax > 0 || Extras?.AdvanceTax > 0;

    // The tax date is the bill's date.
    DateTime? ICarriesTax.TaxDate => Date;

    /// <summary>
    /// The approval amount is the lines total plus TaxAmount plus the extras' NetAddition, which
    /// counts as zero when Extras is null. For example, lines totalling 1000 with TaxAmount 170 and
    /// no extras give 1170. A null or empty SupplierBillNumber makes the summary the line count
    /// instead, such as "3 line(s)".
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        Document: "purchase-invoice",
        Action: ApprovalAction.Insert,
        Amount: ApprovalDocuments.LinesTotal(Lines) + TaxAmount + (Extras?.NetAddition ?? 0m),
        Description: SupplierBillNumber is { Length: > 0 } number ? $"Bill {number}" : $"{Lines.Count} line(s)",
        Date: Date,
        SupplierId: SupplierId);

    // The date the bill posts on.
    public DateTime? PostingDate => Date;
}
