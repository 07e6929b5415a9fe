using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// A preview of an account move: how many entries would move, their combined
/// activity, and a problem that must be cleared first.
/// </summary>
public sealed record AccountMovePreview(int Entries, decimal Debit, decimal Credit, string? Problem);

/// <summary>
/// Request for a move preview between two accounts, limited to entries dated From through To.
/// </summary>
public sealed record PreviewAccountMoveQuery(Guid FromAccountId, Guid ToAccountId, DateTime From, DateTime To)
    : IRequest<Result<AccountMovePreview>>;
