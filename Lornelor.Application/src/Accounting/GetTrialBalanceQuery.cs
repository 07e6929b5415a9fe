/*
 * Declares the trial balance request, whose optional AsOf date defaults to null.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting;

public record GetTrialBalanceQuery(DateTime? AsOf = null)
    : IRequest<Result<IReadOnlyList<TrialBalanceLineDto>>>;
