using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// <summary>A debit note as one row.</summary>
internal static class DebitNoteRows
{
    /// <summary>
    /// Read-only once built. The non-null strings default to empty, and the nullable ones may be
    /// absent.
    /// </summary>
    internal sealed class Row
    {
        public Guid Id { get; init; }
        public string DocumentNumber { get; init; } = string.Empty;
        public string SupplierName { get; init; } = string.Empty;
        public decimal SubTotal { get; init; }
        public decimal TaxAmount { get; init; }
        public decimal Amount { get; init; }
        public DateTime Date { get; init; }
        public string? Reason { get; init; }
        public string? Memo { get; init; }
        public string? BillNumber { get; init; }
        public bool IsOldReturn { get; init; }
        public decimal RoundOff { get; init; }
    }
}
