using System.Text.Json;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// One question put to the approval rule for a document: what it is worth, what it affects, who
/// it concerns and what date it carries.
/// </summary>
public sealed record ApprovalTicket(
    string Document,
    ApprovalAction Action,
    decimal Amount,
    string Description,
    DateTime? Date = null,
    Guid? TargetId = null,
    string? TargetNumber = null,
    Guid? CustomerId = null,
    Guid? SupplierId = null)
{
    /// <summary>The same ticket, for callers that name the document kind, its reference and its id.</summary>
    public ApprovalTicket(string DocumentType, ApprovalAction Action, decimal Amount, string Reference, DateTime? Date, Guid? DocumentId)
        : this(DocumentType, Action, Amount, Reference, Date, TargetId: DocumentId)
    {
    }

    /// <summary>Reads further figures for the document from the database.</summary>
    public Func<IApplicationDbContext, CancellationToken, Task<ApprovalFacts>>? Lookup { get; init; }
}

/// <summary>Figures read for a document: its amount, number and document kind.</summary>
public sealed record ApprovalFacts(decimal? Amount = null, string? Number = null, string? Document = null);

/// <summary>The documents the approval board can describe.</summary>
public sealed record ApprovalDocument(string Key, string Title, string Route);

/// <summary>
/// Keys are compared with ordinal, case-sensitive equality. Changing a key's text stops approvals
/// already recorded under the old text from resolving, so they show as "Document".
/// </summary>
public static class ApprovalDocuments
{
    /// <summary>
    /// PermissionFor switches on these same constants, so a new key gets a permission only once it
    /// is added there.
    /// </summary>
    public const string SalesInvoice = "sales-invoice";
    public const string PurchaseInvoice = "purchase-invoice";
    public const string CreditNote = "credit-note";
    public const string DebitNote = "debit-note";
    public const string Grn = "grn";
    public const string Gdn = "gdn";
    public const string StockAdjustment = "stock-adjustment";
    public const string StockTransfer = "stock-transfer";
    public const string OpeningStock = "opening-stock";
    public const string StockCount = "stock-count";
    public const string Quotation = "quotation";
    public const string SalesOrder = "sales-order";
    public const string PurchaseOrder = "purchase-order";
    public const string FixedAsset = "fixed-asset";
    public const string Payroll = "payroll";
    public const string LandedCost = "landed-cost";
    public const string Production = "production";
    /// <summary>A dated booking into a month decided closed.</summary>
    public const string ClosedMonth = "closed-month";

    /// <summary>
    /// Every kind that can be held except closed-month. The two stock kinds share the "inventory"
    /// screen.
    /// </summary>
    public static IReadOnlyList<ApprovalDocument> All { get; } =
    [
        new(SalesInvoice, "Sales invoice", "invoice-list"),
        new(PurchaseInvoice, "Purchase invoice", "purchases"),
        new(CreditNote, "Credit note / sales return", "credit-notes"),
        new(DebitNote, "Debit note / purchase return", "debit-notes"),
        new(Grn, "Goods received note", "goods-received"),
        new(Gdn, "Goods dispatch note", "goods-dispatch"),
        new(StockAdjustment, "Stock adjustment", "inventory"),
        new(StockTransfer, "Stock transfer", "inventory"),
        new(OpeningStock, "Opening stock", "opening-stock"),
        new(StockCount, "Stock count", "items-stock-count"),
        new(Quotation, "Quotation", "quotations"),
        new(SalesOrder, "Sales order", "sales-orders"),
        new(PurchaseOrder, "Purchase order", "purchase-orders"),
        new(FixedAsset, "Fixed asset", "fixed-assets"),
        new(Payroll, "Payroll", "payroll-run"),
        new(LandedCost, "Landed cost", "purchase-landed-cost"),
        new(Production, "Production", "mfg-production"),
    ];

    /// <summary>
    /// Kept out of All so it is never listed, yet Find and TitleOf still resolve the closed-month
    /// key. PermissionFor gives it null.
    /// </summary>
    private static readonly ApprovalDocument ClosedMonthDocument = new(ClosedMonth, "Entry in a closed month", "approvals");

    /// <summary>
    /// A null key matches nothing and returns null. The first entry with an equal key wins.
    /// </summary>
    public static ApprovalDocument? Find(string? key) =>
        key == ClosedMonth ? ClosedMonthDocument : All.FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// Unknown or null keys read as "Document", which RunAsync also uses as its last-resort number.
    /// </summary>
    public static string TitleOf(string? key) => Find(key)?.Title ?? "Document";

    /// <summary>
    /// Every kind other than Quotation and SalesOrder maps to purchase-order, including any value
    /// later added to OrderKind.
    /// </summary>
    public static string OrderKey(OrderKind kind) => kind switch
    {
        OrderKind.Quotation => Quotation,
        OrderKind.SalesOrder => SalesOrder,
        _ => PurchaseOrder,
    };

    /// <summary>
    /// The permission a document's own request is held behind.
    ///
    /// Null means the document has no screen of its own to be held behind.
    /// </summary>
    public static string? PermissionFor(string? document, ApprovalAction action) => document switch
    {
        SalesInvoice => action is ApprovalAction.CancelOrReverse or ApprovalAction.Delete ? "CanCancelInvoice"
            : action == ApprovalAction.Edit ? "CanEditInvoice" : "CanCreateInvoice",
        PurchaseInvoice or Grn or LandedCost or DebitNote or PurchaseOrder => action != ApprovalAction.Create
            ? "CanEditPurchase" : "CanCreatePurchase",
        CreditNote => action != ApprovalAction.Create ? "CanEditInvoice" : "CanCreateInvoice",
        // Made, changed and cancelled under the one right their handlers check.
        Gdn or SalesOrder or Quotation => "CanCreateInvoice",
        OpeningStock or StockAdjustment or StockCount => "CanAdjustStock",
        StockTransfer => "CanTransferStock",
        FixedAsset or Payroll => "CanManageCompany",
        Production => "CanEditProduct",
        _ => null,
    };

    /// <summary>Net total of the lines: quantity times unit price, less discount.</summary>
    public static decimal LinesTotal(IEnumerable<Features.Purchases.DocumentLineInput>? lines)
        => (lines ?? []).Sum(l => (l.Quantity * l.UnitPrice) - l.DiscountAmount);
}
