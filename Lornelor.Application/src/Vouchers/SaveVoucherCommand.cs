/*
 * Holds the data for saving one voucher as a MediatR request that answers with a Result of
 * SaveVoucherResult. Every field after Date has a default, so callers set only what their voucher
 * needs. The record also implements ICarriesTax, whose members report whether any tax amount is
 * set and which date it falls on. That date and PostingDate both come from Date.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;
using MediatR;

namespace Lornelor.Application.Features.Vouchers;

public record SaveVoucherCommand(
    Guid? VoucherId,
    VoucherKind Kind,
    VoucherMode Mode,
    DateTime Date,
    Guid? CashBankAccountId = null,
    VoucherParty? Party = null,
    Guid? PartyId = null,
    decimal Amount = 0m,
    IReadOnlyList<VoucherAllocationInput>? Allocations = null,
    IReadOnlyList<VoucherJournalLineInput>? JournalLines = null,
    string? Reference = null,
    string? Narration = null,
    VoucherPaymentMethod PaymentMethod = VoucherPaymentMethod.Cash,
    string? PayeeName = null,
    IReadOnlyList<VoucherSplitInput>? Splits = null,
    decimal Withholding = 0m,
    string? VoucherNumber = null,
    Guid? CostCentreId = null,
    string? Currency = null,
    decimal ExchangeRate = 0m,
    decimal ForeignAmount = 0m,
    string? WithholdingSection = null,
    string? WithholdingExemption = null,
    DateTime? ChequeDate = null,
    string? ChequeBank = null,
    decimal SalesTax = 0m,
    DateTime? ReverseOn = null,
    Guid? CounterPartyId = null,
    Guid? ToAccountId = null,
    Guid? EmployeeId = null,
    Guid? SettlesVoucherId = null,
    decimal Discount = 0m,
    string? Tag = null,
    string? PayeeAtlStatus = null,
    DateTime? PayeeAtlCheckedAt = null,
    DateTime? PayeeAtlListDate = null,
    decimal SalesTaxWithheld = 0m,
    string? SalesTaxWithholdingBasis = null,
    string? SourceType = null,
    Guid? SourceId = null)
    : IRequest<Result<SaveVoucherResult>>, IAffectsDashboardStats, IPostsToBooks, ICarriesTax
{
    /// <summary>
    /// Reports tax when any of the three amounts is above zero. For example, Withholding 0,
    /// SalesTax 0 and SalesTaxWithheld 15 give true, while zero or negative amounts never count.
    /// </summary>
    bool ICarriesTax.CarriesTax => Withholding > 0m || SalesTax > 0m || SalesTaxWithheld > 0m;
    DateTime? ICarriesTax.TaxDate => Date;
    /// <summary>
    /// Keeps Date's time of day, unlike VoucherDate below.
    /// </summary>
    public DateTime? PostingDate => Date;

    /// <summary>The voucher's day: <see cref="Date"/> without its time of day.</summary>
    public DateTime VoucherDate => Date.Date;
}
