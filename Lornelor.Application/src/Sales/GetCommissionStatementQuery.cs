/*
 * A request for the list of commission lines for a given month.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public sealed record GetCommissionStatementQuery(DateTime Month) : IRequest<Result<IReadOnlyList<CommissionLine>>>;
