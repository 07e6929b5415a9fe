/*
 * Models a customer return of goods into a warehouse, with its lines, total, tax portion and
 * header round-off. Three methods write TotalAmount. AddLine resets it to the sum of the line
 * totals, and SetSource resets it to goods value plus tax, so whichever of these two runs last
 * decides the total. SetRoundOff only adds the change in round-off, so a later AddLine or
 * SetSource drops a round-off that RoundOffAmount still records. Call SetRoundOff after them so
 * the round-off stays in the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class CustomerReturn : BaseEntity
    {
        private readonly List<CustomerReturnLine> _lines = new();
        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid CustomerId { get; private set; }
        public Guid WarehouseId { get; private set; }
        public DateTime ReturnDate { get; private set; }
        public DocumentStatus Status { get; private set; }
        public decimal TotalAmount { get; private set; }
        public Guid? JournalEntryId { get; private set; }
        public Guid? SalesInvoiceId { get; private set; }   // original SI link
        public decimal TaxAmount { get; private set; }      // tax portion of TotalAmount

        // Header-level round-off: folded into TotalAmount (doc/ROUND_OFF.md §6).
        public decimal RoundOffAmount { get; private set; }
        public void SetRoundOff(decimal amount)
        {
            // The total is adjusted by the difference from the previous round-off, so repeated
            // calls do not stack. For example, a total of 1000.00 with round-off -0.25 becomes
            // 999.75, and a later call with 0.10 adds 0.35 to give 1000.10. Math.Round here uses
            // banker's rounding, so 0.125 becomes 0.12.
            TotalAmount += System.Math.Round(amount, 2) - RoundOffAmount;
            RoundOffAmount = System.Math.Round(amount, 2);
        }
        public string? Reason { get; private set; }
        public void SetSource(Guid documentId, decimal goodsValue, decimal taxAmount, string? reason, string modifiedBy)
        {
            SalesInvoiceId = documentId;
            TaxAmount = taxAmount;
            TotalAmount = goodsValue + taxAmount;
            // A blank or whitespace-only reason is stored as null, and any other reason is
            // trimmed.
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
        public IReadOnlyCollection<CustomerReturnLine> Lines => _lines.AsReadOnly();

        private CustomerReturn() { }

        public CustomerReturn(Guid companyId, string documentNumber, Guid customerId, Guid warehouseId,
            DateTime returnDate, string? deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            CustomerId = customerId;
            WarehouseId = warehouseId;
            ReturnDate = returnDate.Date;
            // A return starts as Confirmed. Cancel is the only other status change this class
            // makes.
            Status = DocumentStatus.Confirmed;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void AddLine(CustomerReturnLine line)
        {
            _lines.Add(line);
            // This sum covers line totals only, so TaxAmount and RoundOffAmount are not part of
            // the recomputed total.
            TotalAmount = _lines.Sum(l => l.LineTotal);
        }

        public void Cancel(string modifiedBy)
        {
            Status = DocumentStatus.Cancelled;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
