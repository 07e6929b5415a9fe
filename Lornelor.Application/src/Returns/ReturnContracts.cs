/*
 * Records for return lines and results, and a MediatR query for returnable documents filtered by
 * kind and optional search.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Returns;

public record ReturnLineInput(Guid ProductId, decimal Quantity);

/// <summary>
/// RoundOff defaults to 0m when the caller omits it.
/// </summary>
public record ReturnResultDto(
    Guid ReturnId,
    string Number,
    decimal GoodsValue,
    decimal TaxAmount,
    decimal TotalAmount,
    Guid JournalEntryId,
    decimal RoundOff = 0m);

public record GetReturnableDocumentsQuery(ReturnKind Kind, string? Search = null)
    : IRequest<Result<IReadOnlyList<ReturnableDocumentDto>>>;
