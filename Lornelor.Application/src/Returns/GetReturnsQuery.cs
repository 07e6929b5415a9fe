/*
 * Declares the query that asks for return summaries of one kind, sales or purchase.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Returns;

public record GetReturnsQuery(ReturnKind Kind) : IRequest<Result<IReadOnlyList<ReturnSummaryDto>>>;
