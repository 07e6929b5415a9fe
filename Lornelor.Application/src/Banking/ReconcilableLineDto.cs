/*
 * Carries one journal entry line with its parent entry's number, date and amounts.
 */
namespace Lornelor.Application.Features.Banking;

public record ReconcilableLineDto(
    Guid JournalEntryLineId,
    Guid JournalEntryId,
    string EntryNumber,
    DateTime EntryDate,
    string? Description,
    decimal Debit,
    decimal Credit);
