/*
 * Lists the lockable documents under string codes with their labels and answers whether a
 * committed document may be reissued, looked up by the same codes in the Reissue map. Voucher
 * codes are built from the voucher kind rather than written out.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// The lockable documents and which of them may be reissued once committed.
/// </summary>
public sealed record LockOptions
{
    /// <summary>
    /// These codes are the keys expected in Reissue and passed to Reissues.
    /// </summary>
    public const string SalesInvoice = "sales-invoice";
    public const string PurchaseInvoice = "purchase-invoice";
    public const string Grn = "grn";

    /// <summary>
    /// Uses the enum member's name, so VoucherKind.Receipt gives "voucher-Receipt".
    /// </summary>
    public static string Voucher(VoucherKind kind) => $"voucher-{kind}";

    /// <summary>The documents with their labels.</summary>
    public static IReadOnlyList<(string Code, string Label)> Documents { get; } =
    [
        (SalesInvoice, "Sales invoice"),
        (PurchaseInvoice, "Purchase invoice"),
        (Grn, "Goods received note (GRN)"),
        (Voucher(VoucherKind.Receipt), "Receipt voucher"),
        (Voucher(VoucherKind.Payment), "Payment voucher"),
        (Voucher(VoucherKind.Journal), "Journal voucher"),
        (Voucher(VoucherKind.Transfer), "Transfer voucher"),
        (Voucher(VoucherKind.DebitNote), "Debit note voucher"),
        (Voucher(VoucherKind.CreditNote), "Credit note voucher"),
        (Voucher(VoucherKind.ExpenseClaim), "Expense claim")
    ];

    /// <summary>Keyed by document code.</summary>
    public Dictionary<string, bool>? Reissue { get; init; }

    /// <summary>
    /// Only an explicit true entry allows reissue. A null map, a missing code or a false value all
    /// give false.
    /// </summary>
    public bool Reissues(string document) =>
        Reissue is not null && Reissue.TryGetValue(document, out var allowed) && allowed;
}
