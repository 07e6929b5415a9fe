namespace Lornelor.Application.Features.Banking;

/// <summary>
/// One imported statement row. Amount is one decimal, with no separate debit or credit column.
/// </summary>
public sealed record StatementRow(DateTime Date, string Description, decimal Amount);

/// <summary>
/// One-to-one pairing of a statement row with the ledger line it matched, or
/// <c>null</c> if no ledger line was identified.
/// </summary>
public sealed record StatementMatch(StatementRow Row, Guid? LedgerLineId);
