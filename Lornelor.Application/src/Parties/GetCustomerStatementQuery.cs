/*
 * Defines a MediatR query for one customer's statement lines, with an optional date range and
 * optional inclusion of sub-customers.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace Lornelor.Application.Features.Parties;

public record GetCustomerStatementQuery(
    Guid CustomerId,
    DateTime? From = null,
    DateTime? To = null,
    bool WithSubCustomers = false
) : IRequest<Result<IReadOnlyList<PartyStatementLineDto>>>;
