/*
 * Declares the request to add a bank or cash account, answered with a BankAccountDto result.
 */
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using MediatR;

namespace Lornelor.Application.Features.Banking;

public record AddBankAccountCommand(string Name, bool IsCash = false) : IRequest<Result<BankAccountDto>>;
