using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>A credit note as one row.</summary>
internal static class CreditNoteRows
{
    /// <summary>
    /// Read-only once built. The non-null strings default to empty, and the nullable ones may be
    /// absent.
    /// </summary>
    internal sealed class Row
    {
        public Guid Id { get; init; }
        public string DocumentNumber { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public Guid CustomerId { get; init; }
        public decimal Amount { get; init; }
        public DateTime Date { get; init; }
        public string? Reason { get; init; }
        public string? Memo { get; init; }
        public string? InvoiceNumber { get; init; }
        public string? FbrInvoiceNumber { get; init; }
        public bool IsOldReturn { get; init; }
        public DateTime CreatedOn { get; init; }
    }
}
