/*
 * Asks for the charge register, optionally for one customer, by default only charges not yet
 * invoiced.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

public sealed record GetPendingChargesQuery(Guid? CustomerId = null, bool WaitingOnly = true)
    : IRequest<Result<IReadOnlyList<PendingChargeDto>>>;
