/*
 * Immutable record pairing a reconciliation id with its cleared-line count and cleared balance.
 */
namespace Lornelor.Application.Features.Banking;

public record CompleteReconciliationResultDto(
    Guid ReconciliationId,
    int ClearedLineCount,
    decimal ClearedBalance
);
