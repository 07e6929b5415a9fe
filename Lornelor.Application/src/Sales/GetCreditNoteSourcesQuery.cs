/*
 * MediatR request for a customer's credit note sources, answered with a Result-wrapped read-only
 * list.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Omitted arguments default to Take 200 and a null ExceptNoteId.
/// </summary>
public sealed record GetCreditNoteSourcesQuery(
    Guid CustomerId,
    int Take = 200,
    Guid? ExceptNoteId = null
) : IRequest<Result<IReadOnlyList<NoteSourceDto>>>;
