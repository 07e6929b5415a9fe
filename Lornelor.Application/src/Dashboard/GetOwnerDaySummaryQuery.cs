using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Dashboard;

/// <summary>One of the day's top items, with its quantity and amount.</summary>
public sealed record OwnerTopItemDto(string Name, decimal Quantity, decimal Amount);

/// <summary>
/// The owner's daily closing summary: the day's bills/sales/on-credit/returns/
/// received/purchases/paid to suppliers plus what customers owe and the top
/// items — plus the same data as a ready-to-send text message
/// (<see cref="Text"/>) and a chat link to send it (<see cref="ChatUrl"/>).
/// </summary>
public sealed record OwnerDaySummaryDto(
    DateTime Date,
    string CompanyName,
    string CurrencySymbol,
    int Bills,
    decimal Sales,
    decimal OnCredit,
    decimal Returns,
    decimal Received,
    decimal Purchases,
    decimal PaidToSuppliers,
    decimal CustomersOwe,
    IReadOnlyList<OwnerTopItemDto> TopItems,
    string Text,
    string ChatUrl);

/// <summary>
/// Date may be omitted and arrives as null; which day that resolves to is left to the handler. The
/// outcome comes back wrapped in Result rather than as a bare summary.
/// </summary>
public sealed record GetOwnerDaySummaryQuery(DateTime? Date = null)
    : IRequest<Result<OwnerDaySummaryDto>>;
