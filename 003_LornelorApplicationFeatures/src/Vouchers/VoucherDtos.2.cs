using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

// Detail view DTOs.

public record VoucherDetailDto(
    Guid Id, string VoucherNumber, VoucherKind Kind, VoucherMode Mode,
    DateTime VoucherDate, VoucherParty? Party, Guid? PartyId,
    Guid? CashBankAccountId, decimal Amount, string? Reference, string? Narration,
    bool IsCancelled,
    IReadOnlyList<VoucherAllocationDto> Allocations,
    IReadOnlyList<VoucherJournalLineDto> JournalLines,
    VoucherPaymentMethod PaymentMethod = VoucherPaymentMethod.Cash,
    string? PayeeName = null,
    IReadOnlyList<VoucherSplitDto>? Splits = null,
    decimal Unapplied = 0,
    int Revision = 0,
    string? CancelReason = null,
    decimal Withholding = 0m,
    Guid? CostCentreId = null,
    string? WithholdingSection = null,
    string? WithholdingExemption = null,
    // Cheque clearance tracking.
    DateTime? ChequeDate = null,
    string? ChequeBank = null,
    // Extra tax charged on a receipt.
    decimal SalesTax = 0m,
    // Auto-reversal — the date the entry reverses.
    DateTime? ReverseOn = null,
    // Receivables-payables contra — the counter customer/vendor.
    Guid? CounterPartyId = null,
    // Fund-transfer — the destination cash/bank account.
    Guid? ToAccountId = null,
    // Employee / executive advance — the employee this advance is made against.
    Guid? EmployeeId = null,
    // Settlement back-link — the voucher this one settles/adjusts.
    Guid? SettlesVoucherId = null,
    // Discount — paid to / received from a party.
    decimal Discount = 0m,
    // Transaction tag — free-text classification.
    string? Tag = null,
    // ATL check outcome for the payee, with the checked timestamp and list date.
    string? PayeeAtlStatus = null,
    DateTime? PayeeAtlCheckedAt = null,
    DateTime? PayeeAtlListDate = null,
    decimal SalesTaxWithheld = 0m,
    string? SalesTaxWithholdingBasis = null);

/// <summary>
/// One allocation of the voucher to an invoice. AccountInvoiceId is always set, but WalletInvoiceNo
/// and JournalEntryNumber are nullable, so display code must fall back when either number is
/// absent.
/// </summary>
public record VoucherAllocationDto(Guid Id, decimal Amount, Guid AccountInvoiceId, string? WalletInvoiceNo, string? JournalEntryNumber);

/// <summary>
/// One posted journal line of the voucher. Debit and credit are separate fields rather than one
/// signed amount. AccountType is a plain string, not an enum. Head and party names may be null even
/// where their ids are set.
/// </summary>
public record VoucherJournalLineDto(
    Guid Id, int LineNumber, decimal DebitAmount, decimal CreditAmount,
    Guid AccountHeadId, string? AccountHeadName, string AccountType,
    Guid? PartyId, string? PartyName);
