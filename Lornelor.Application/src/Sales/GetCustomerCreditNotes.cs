/*
 * Declares two MediatR requests: a paged list of customer credit notes and a count under the same
 * optional criteria.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record GetCustomerCreditNotesQuery(
    Guid? CustomerId = null,
    int Take = 50,
    string? Search = null,
    ListFilter? Filters = null,
    int Skip = 0)
    : IRequest<Result<IReadOnlyList<CustomerCreditNoteDto>>>;

/// <summary>
/// Takes the list query's filters but has no Take or Skip.
/// </summary>
public record CountCustomerCreditNotesQuery(
    Guid? CustomerId = null,
    string? Search = null,
    ListFilter? Filters = null)
    : IRequest<Result<int>>;
