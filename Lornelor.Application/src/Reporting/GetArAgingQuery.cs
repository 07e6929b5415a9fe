/*
 * Immutable MediatR request whose handler is expected to return a Result wrapping a read-only list
 * of AgingRowDto rows.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Being a record, two queries with the same AsOf and ByMainCustomer values compare equal.
/// </summary>
public record GetArAgingQuery(
    DateTime? AsOf = null,
    bool ByMainCustomer = false)
    : IRequest<Result<IReadOnlyList<AgingRowDto>>>;
