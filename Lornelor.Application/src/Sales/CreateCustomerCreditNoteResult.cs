/*
 * Immutable positional record holding the outcome of creating a customer credit note.
 */
namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The last two values may be omitted, defaulting to null and zero.
/// </summary>
public record CreateCustomerCreditNoteResult(
    Guid       Id,
    string     DocumentNumber,
    Guid       JournalEntryId,
    decimal    CustomerBalanceAfter,
    string?    FbrInvoiceNumber = null,
    decimal    RoundOff = 0m);
