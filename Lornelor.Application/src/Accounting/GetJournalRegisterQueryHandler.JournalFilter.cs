/*
 * Builds database-side filters that pick one journal's entries out of a query of journal entries.
 * Four static arrays group reference types into the sales, purchase, stock and bank journals.
 * OfKind first settles opening and year-end entries by entry type alone, then sorts every other
 * entry by its reference type, with a catch-all journal taking whatever no named journal claims.
 * The asset ids passed in decide which fixed-asset references count as depreciation of a known
 * asset.
 */
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetJournalRegisterQueryHandler
{
    /// <summary>
    /// Each of these arrays both selects its own journal and is excluded from the catch-all
    /// journal, so a type added to one of them leaves the catch-all at the same time.
    /// </summary>
    private static readonly DocumentReferenceType[] SalesReferences =
        [DocumentReferenceType.SalesInvoice, DocumentReferenceType.CreditMemo, DocumentReferenceType.DebitMemo, DocumentReferenceType.SalesSettlement];

    private static readonly DocumentReferenceType[] PurchaseReferences =
        [DocumentReferenceType.PurchaseInvoice, DocumentReferenceType.GoodsReceivedNote, DocumentReferenceType.BillOfEntry,
         DocumentReferenceType.LandedCost, DocumentReferenceType.PurchaseSettlement];

    private static readonly DocumentReferenceType[] StockReferences =
        [DocumentReferenceType.StockTransfer, DocumentReferenceType.StockAdjustment];

    private static readonly DocumentReferenceType[] BankReferences =
        [DocumentReferenceType.BankStatement, DocumentReferenceType.Commission, DocumentReferenceType.CreditCardCharge];

    /// <summary>
    /// The entries of one journal, by the same rules as <see cref="JournalKinds.Of"/>, written so
    /// the database does the filtering. An unknown journal name matches nothing.
    /// </summary>
    private static IQueryable<JournalEntry> OfKind(IQueryable<JournalEntry> entries, string kind, List<Guid> assetIds)
    {
        // The entry type decides first: opening and year-end entries keep their own journals.
        if (kind == JournalKinds.Opening) return entries.Where(e => e.EntryType == JournalEntryType.Opening);
        if (kind == JournalKinds.YearEnd) return entries.Where(e => e.EntryType == JournalEntryType.YearEnd);

        // Removing opening and year-end types here means an opening entry that carries, say, a
        // Voucher reference never shows in the vouchers journal, and every remaining entry matches
        // exactly one of the arms below.
        var byReference = entries.Where(e => e.EntryType != JournalEntryType.Opening && e.EntryType != JournalEntryType.YearEnd);
        // A FixedAsset reference alone is not enough: the entry also needs a reference id in
        // assetIds, or a description starting with "depreciation" in any letter case. A FixedAsset
        // entry described "Disposal" whose id is not in assetIds falls to the catch-all journal.
        var depreciation = DocumentReferenceType.FixedAsset;
        // The null checks before Contains keep entries without a reference out of the array-based
        // journals; the catch-all accepts a null reference first.
        return kind switch
        {
            JournalKinds.Vouchers => byReference.Where(e => e.ReferenceType == DocumentReferenceType.Voucher),
            JournalKinds.Sales => byReference.Where(e => e.ReferenceType != null && SalesReferences.Contains(e.ReferenceType.Value)),
            JournalKinds.Purchases => byReference.Where(e => e.ReferenceType != null && PurchaseReferences.Contains(e.ReferenceType.Value)),
            JournalKinds.Stock => byReference.Where(e => e.ReferenceType != null && StockReferences.Contains(e.ReferenceType.Value)),
            JournalKinds.Payroll => byReference.Where(e => e.ReferenceType == DocumentReferenceType.Payroll),
            JournalKinds.Exchange => byReference.Where(e => e.ReferenceType == DocumentReferenceType.ExchangeAdjustment),
            JournalKinds.Bank => byReference.Where(e => e.ReferenceType != null && BankReferences.Contains(e.ReferenceType.Value)),
            JournalKinds.FixedAssets => byReference.Where(e => e.ReferenceType == depreciation
                && ((e.ReferenceId != null && assetIds.Contains(e.ReferenceId.Value))
                    || e.Description.ToLower().StartsWith("depreciation"))),
            // Everything no other journal takes, including depreciation references that aren't an asset's.
            JournalKinds.Journals => byReference.Where(e => e.ReferenceType == null
                || (e.ReferenceType != DocumentReferenceType.Voucher
                    && e.ReferenceType != DocumentReferenceType.Payroll
                    && e.ReferenceType != DocumentReferenceType.ExchangeAdjustment
                    && !SalesReferences.Contains(e.ReferenceType.Value)
                    && !PurchaseReferences.Contains(e.ReferenceType.Value)
                    && !StockReferences.Contains(e.ReferenceType.Value)
                    && !BankReferences.Contains(e.ReferenceType.Value)
                    && !(e.ReferenceType == depreciation
                         && ((e.ReferenceId != null && assetIds.Contains(e.ReferenceId.Value))
                             || e.Description.ToLower().StartsWith("depreciation"))))),
            _ => entries.Where(e => false),
        };
    }
}
