using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// One leave entry as it appears on the ledger.
/// </summary>
public sealed record LeaveLedgerLine(
    Guid EntryId, DateTime FromDate, DateTime ToDate,
    string Type, LeaveEntryKind Kind, decimal Days, string? Notes, bool InSettlement);
