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
