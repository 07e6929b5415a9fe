using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// One gap per row; First and Last are missing numbers, so 5 to 7 gives Count 3.
/// </summary>
public sealed record MissingNumberRowDto(string Document, string Series, string First, string Last, long Count);

/// <summary>
/// Returns number ranges (consecutive) that are missing from emitted receipts, per document + series.
/// </summary>
public sealed record GetMissingNumbersQuery(DateTime? FromDate = null, DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<MissingNumberRowDto>>>;
