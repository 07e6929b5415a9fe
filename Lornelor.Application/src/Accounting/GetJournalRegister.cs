using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Every journal entry in a period, each line carrying its owning
/// journal.
/// </summary>
public record GetJournalRegisterQuery(
    DateTime? From, DateTime To, string? Kind = null, string? Search = null)
    : IRequest<Result<JournalRegisterDto>>
{
    /// <summary>
    /// Row cap for the register.
    /// </summary>
    public const int Limit = 3_000;
}

public record JournalRegisterDto(
    IReadOnlyList<JournalEntryRowDto> Entries, int Total);

public record JournalEntryRowDto(
    Guid Id,
    DateTime Date,
    string EntryNumber,
    string? DocumentNumber,
    string Kind,
    string? Description,
    decimal Amount,
    DocumentReferenceType? ReferenceType,
    Guid? ReferenceId);

/// <summary>
/// The journal names.
/// </summary>
public static class JournalKinds
{
    public const string Vouchers = "Vouchers";
    public const string Sales = "Sales";
    public const string Purchases = "Purchases";
    public const string Stock = "Stock";
    public const string Payroll = "Payroll and expenses";
    /// <summary>
    /// Reached only for FixedAsset references, and only when the entry is flagged as an
    /// asset or its description starts with "Depreciation" in any case; a null description never
    /// matches, and the rest fall to Journals.
    /// </summary>
    public const string FixedAssets = "Fixed assets";
    /// <summary>
    /// Opening and YearEnd come from the entry type and are checked before the document reference,
    /// so such an entry keeps this journal whatever document it was posted from.
    /// </summary>
    public const string Opening = "Opening balances";
    /// <summary>
    /// Catch-all for entries with no reference or a reference type not matched in Of.
    /// </summary>
    public const string Journals = "Other journals";
    public const string Exchange = "Exchange differences";
    public const string Bank = "Bank and cards";
    public const string YearEnd = "Year-end";

    /// <summary>
    /// The journal an entry belongs to, decided from its entry type
    /// and the document it was posted from.
    /// </summary>
    public static string Of(
        JournalEntryType type,
        DocumentReferenceType? reference,
        bool isAsset,
        string? description) => type switch
    {
        JournalEntryType.Opening => Opening,
        JournalEntryType.YearEnd => YearEnd,
        _ => reference switch
        {
            DocumentReferenceType.Voucher => Vouchers,
            DocumentReferenceType.SalesInvoice
                or DocumentReferenceType.CreditMemo
                or DocumentReferenceType.DebitMemo
                or DocumentReferenceType.SalesSettlement => Sales,
            DocumentReferenceType.PurchaseInvoice
                or DocumentReferenceType.GoodsReceivedNote
                or DocumentReferenceType.BillOfEntry
                or DocumentReferenceType.LandedCost
                or DocumentReferenceType.PurchaseSettlement => Purchases,
            DocumentReferenceType.StockTransfer
                or DocumentReferenceType.StockAdjustment => Stock,
            DocumentReferenceType.Payroll => Payroll,
            DocumentReferenceType.ExchangeAdjustment => Exchange,
            DocumentReferenceType.BankStatement
                or DocumentReferenceType.Commission
                or DocumentReferenceType.CreditCardCharge => Bank,
            DocumentReferenceType.FixedAsset
                => isAsset || (description ?? "").StartsWith(
                    "Depreciation", StringComparison.OrdinalIgnoreCase)
                    ? FixedAssets : Journals,
            _ => Journals,
        },
    };

    /// <summary>
    /// Journals, the catch-all, is placed last here rather than in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Vouchers, Sales, Purchases, Stock, Payroll, FixedAssets,
        Opening, Exchange, Bank, YearEnd, Journals,
    ];
}
