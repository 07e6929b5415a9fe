/*
 * Declares a MediatR request that carries a date range and optional search text, answered by a
 * result wrapping landed purchase rows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Inventory;

public sealed record GetLandedCostPurchasesQuery(DateTime From, DateTime To, string? Search = null)
    : IRequest<Result<IReadOnlyList<LandedPurchaseDto>>>;
