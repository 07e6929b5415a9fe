/*
 * Records goods received from a supplier into a warehouse, optionally against a purchase order.
 * The note is Confirmed from creation, and each AddLine re-sums the total from every line. Later
 * calls can renumber the note after a correction, cancel it, or link the journal entry that books
 * its value. Each of those later calls stamps ModifiedOn and ModifiedBy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class GoodsReceivedNote : BaseEntity
    {
        /// <summary>
        /// Lines enter only through AddLine, because Lines hands out a read-only view; this keeps
        /// TotalAmount equal to the sum of the lines.
        /// </summary>
        private readonly List<GoodsReceivedNoteLine> _lines = [];

        public string DocumentNumber { get; private set; } = string.Empty;

        private GoodsReceivedNote() { }

        /// <summary>
        /// A GRN is confirmed the moment it is saved. There is no draft state,
        /// so there is nothing to confirm.
        /// </summary>
        public GoodsReceivedNote(Guid companyId, string documentNumber, Guid supplierId,
            Guid warehouseId, DateTime receivedDate, Guid? purchaseOrderId, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            SupplierId = supplierId;
            WarehouseId = warehouseId;
            ReceivedDate = receivedDate.Date;
            // Null when the goods were not received against a purchase order.
            PurchaseOrderId = purchaseOrderId;
            Status = DocumentStatus.Confirmed;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid SupplierId { get; private set; }
        public Guid WarehouseId { get; private set; }
        public Guid? PurchaseOrderId { get; private set; }
        public DateTime ReceivedDate { get; private set; }
        public DocumentStatus Status { get; private set; }
        public decimal TotalAmount { get; private set; }
        public Guid? JournalEntryId { get; private set; }
        public IReadOnlyCollection<GoodsReceivedNoteLine> Lines => _lines.AsReadOnly();

        public void AddLine(GoodsReceivedNoteLine line)
        {
            _lines.Add(line);
            // Recomputed across all lines on each add. With no lines, the total stays zero.
            TotalAmount = _lines.Sum(l => l.LineTotal);
        }

        /// <summary>
        /// A correction renumbers the note.
        /// </summary>
        public void RenumberAsEdited(string number, string modifiedBy)
        {
            // Stores the new number as given, with no blank check or trimming. Status, lines and
            // journal link are left alone.
            DocumentNumber = number;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public void Cancel(string modifiedBy)
        {
            // Sets Cancelled whatever the current status, and keeps the JournalEntryId link.
            Status = DocumentStatus.Cancelled;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// The journal entry that books the note's value.
        /// </summary>
        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            // Overwrites any earlier link without checking it.
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
