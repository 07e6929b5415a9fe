/*
 * Defines a MediatR request for one voucher's print data, looked up by voucher id.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Vouchers;

public record GetVoucherPrintQuery(Guid VoucherId) : IRequest<Result<VoucherPrintDto>>;

/// <summary>
/// One account row with debit and credit amounts; Narration may be null.
/// </summary>
public record VoucherPrintLineDto(
    string AccountCode,
    string AccountName,
    string? Narration,
    decimal Debit,
    decimal Credit);
