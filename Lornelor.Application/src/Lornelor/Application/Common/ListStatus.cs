/*
 * Status filter values that list queries compare against; each is a literal API string, so
 * renaming one changes what callers must send.
 */
namespace Lornelor.Application.Common;

/// <summary>
/// Canonical API tokens for status filters (lowercase, kebab).
/// </summary>
public static class ListStatus
{
    public const string Active = "active";
    public const string Cancelled = "cancelled";
    public const string Unpaid = "unpaid";
    public const string Paid = "paid";
    public const string Draft = "draft";
    public const string FbrPosted = "fbr-posted";
    public const string FbrNotPosted = "fbr-not-posted";
    /// <summary>
    /// The last three name document sets rather than states.
    /// </summary>
    public const string PurchaseInvoices = "purchase-invoices";
    public const string Grns = "grns";
    public const string GrnsNotBilled = "grns-not-billed";
}
