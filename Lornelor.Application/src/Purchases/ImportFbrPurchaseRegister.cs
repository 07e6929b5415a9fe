/*
 * Declares the MediatR command that carries purchase-register rows, and its result: invoice and
 * row counts, per-row problems, and an already-imported count.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

public sealed record ImportFbrPurchaseRegisterCommand(
    IReadOnlyList<FbrPurchaseRow> Rows) : IRequest<Result<FbrPurchaseImportResult>>;

public sealed record FbrRowProblem(int RowNumber, IReadOnlyList<int> Columns, string Reason);

public sealed record FbrPurchaseImportResult(
    int InvoicesCreated, int RowsImported, IReadOnlyList<FbrRowProblem> Problems,
    int AlreadyImported = 0)
{
    /// <summary>
    /// True only when no row problems were reported; a nonzero AlreadyImported does not change it.
    /// </summary>
    public bool AllGood => Problems.Count == 0;
}
