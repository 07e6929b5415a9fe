/*
 * Represents goods sent from a warehouse to a customer. The note is Confirmed from the moment it
 * is created. Lines are added one at a time, and the total is recomputed from all of them after
 * each add. Cancel is the only status change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class GoodsDispatchNote : BaseEntity
    {
        /// <summary>
        /// The list is exposed only as a read-only view, so lines can enter only through AddLine,
        /// which keeps the total in step with them.
        /// </summary>
        private readonly List<GoodsDispatchNoteLine> _lines = [];

        private GoodsDispatchNote() { }

        public GoodsDispatchNote(Guid companyId, string documentNumber, Guid customerId,
            Guid warehouseId, DateTime dispatchedDate, string? reference, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            CustomerId = customerId;
            WarehouseId = warehouseId;
            DispatchedDate = dispatchedDate.Date;
            // A blank reference is stored as null; any other reference is trimmed.
            Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
            // There is no draft state; a note is confirmed on creation.
            Status = DocumentStatus.Confirmed;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid CustomerId { get; private set; }
        public Guid WarehouseId { get; private set; }
        public DateTime DispatchedDate { get; private set; }
        public string? Reference { get; private set; }
        public DocumentStatus Status { get; private set; }
        public decimal TotalAmount { get; private set; }
        public IReadOnlyCollection<GoodsDispatchNoteLine> Lines => _lines.AsReadOnly();

        public void AddLine(GoodsDispatchNoteLine line)
        {
            _lines.Add(line);
            // Re-sums every line rather than adding only the new one. A note with no lines keeps a
            // total of zero.
            TotalAmount = _lines.Sum(l => l.LineTotal);
        }

        public void Cancel(string modifiedBy)
        {
            // Does not check the current status and leaves the lines and total in place.
            Status = DocumentStatus.Cancelled;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
