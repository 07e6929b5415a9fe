using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Every closing the company has made, newest first, with the one that may still be
/// reopened flagged. This is the screen behind closing and reopening year ends: without it
/// a closing is a one-way door the operator cannot see.
///
/// It returns an empty list (not a failure) when the company has never closed a year.
/// </summary>
public record GetFinancialYearsQuery : IRequest<Result<IReadOnlyList<FinancialYearDto>>>;
