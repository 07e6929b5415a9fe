/*
 * Declares a MediatR query for one account's register, with optional From and To bounds, answered
 * by a Result that wraps the account's code, name, opening and closing balances and its dated
 * lines.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

// One account's ledger lines over a period, with a running balance.

public record GetAccountRegisterQuery(
    Guid AccountId, DateTime? From = null, DateTime? To = null) : IRequest<Result<AccountRegisterDto>>;

public record AccountRegisterLineDto(
    DateTime Date,
    string? EntryNumber,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal RunningBalance);

/// <summary>
/// Lines is a read-only list of register lines, each holding its own Debit, Credit and
/// RunningBalance.
/// </summary>
public record AccountRegisterDto(
    Guid AccountId,
    string AccountCode,
    string AccountName,
    decimal OpeningBalance,
    decimal ClosingBalance,
    IReadOnlyList<AccountRegisterLineDto> Lines);
