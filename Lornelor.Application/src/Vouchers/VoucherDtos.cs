using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>One row in the Vouchers list.</summary>
public record VoucherSummaryDto(
    Guid Id,
    string VoucherNumber,
    VoucherKind Kind, VoucherMode Mode,
    DateTime VoucherDate,
    string? PartyName,
    string? CashBankName,
    decimal Amount,
    string Reference,
    string Narration,
    string InvoiceNumbers,
    int Revision,
    bool IsCancelled)
{
    /// <summary>Journal, Debit note, etc., or the settlement mode of a cash/bank voucher — one label for the Mode column.</summary>
    public string ModeLabel => Kind switch
    {
        VoucherKind.DebitNote => "Debit note",
        VoucherKind.CreditNote => "Credit note",
        VoucherKind.Journal => "Journal",
        VoucherKind.Transfer => "Transfer",
        VoucherKind.ExpenseClaim => "Expense claim",
        _ => ModeOfCash
    };

    /// <summary>For Cash/Bank vouchers this is the receipt/payment mode.</summary>
    private string ModeOfCash => Mode != VoucherMode.AgainstDocuments
        ? "General"
        : Kind != VoucherKind.Receipt ? "Against bill" : "Against invoice";

    /// <summary>
    /// Cancelled takes precedence over any revision count, so a cancelled voucher never reads as
    /// modified. A Revision of zero or below gives an empty label, leaving an unedited voucher's
    /// Status column blank. A live voucher with Revision 2 reads "Modified ×2", with the number
    /// taken straight from Revision.
    /// </summary>
    public string StatusLabel => IsCancelled ? "Cancelled" : Revision <= 0 ? string.Empty : $"Modified ×{Revision}";

    /// <summary>A cancelled voucher reads only; an edit makes a new revision, not a new voucher.</summary>
    public bool CanChange => !IsCancelled;
}

/// <summary>One invoice a voucher settles, for the voucher detail panel.</summary>
public record VoucherAllocationDto(Guid InvoiceId, string DocumentNumber, decimal Amount);

/// <summary>One side of a journal or transfer, for the voucher detail panel and the edit window.</summary>
public record VoucherJournalLineDto(
    Guid AccountId, string AccountCode, string AccountName,
    decimal Debit, decimal Credit, string Narration, Guid? CostCentreId = null);
