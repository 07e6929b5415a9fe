/*
 * Defines the request for one collector's statement and its result: the collector's id, name, role
 * and amount owed, plus dated lines that each carry a document number, a description, a kind,
 * debit and credit amounts and a balance.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record GetCollectorStatementQuery(Guid CollectorUserId) : IRequest<Result<CollectorStatementDto>>;

public sealed record CollectorStatementDto(
    Guid CollectorUserId,
    string CollectorName,
    UserRole Role,
    decimal AmountOwed,
    IReadOnlyList<CollectorStatementLineDto> Lines);

public sealed record CollectorStatementLineDto(
    DateTime Date,
    string? DocumentNumber,
    string Description,
    string Kind,
    decimal Debit,
    decimal Credit,
    decimal Balance);
