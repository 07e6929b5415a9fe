/*
 * Carries the fields for saving one cheque, with an optional Id, and resolves to a Result holding
 * a Guid.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Cheques;

public record SaveChequeCommand(
    Guid? Id,
    ChequeDirection Direction,
    Guid PartyId,
    string ChequeNumber,
    string BankName,
    DateTime ChequeDate,
    decimal Amount,
    Guid? CashBankAccountId,
    string? Notes) : IRequest<Result<Guid>>;
