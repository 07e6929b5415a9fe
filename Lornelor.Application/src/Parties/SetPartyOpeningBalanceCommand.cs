using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Sets a party's opening balance as of a date, given as a debit and a credit amount.
/// </summary>
public record SetPartyOpeningBalanceCommand(PartyKind Kind, Guid PartyId, DateTime AsOf, decimal Debit, decimal Credit) : IRequest<Result<decimal>>, IAffectsDashboardStats;
