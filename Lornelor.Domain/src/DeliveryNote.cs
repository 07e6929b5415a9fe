/*
 * Models a delivery note that moves products for a customer out of a warehouse. It is created
 * already Confirmed, and no member here changes its status. AddLine is the only way to add lines,
 * and each call recomputes TotalAmount from every line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    /// <summary>
    /// Checkout/stock-movement document for OTC sales. No ledger impact.
    /// </summary>
    public sealed class DeliveryNote : BaseEntity
    {
        private readonly List<DeliveryNoteLine> _lines = new();
        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid CustomerId { get; private set; }
        public Guid WarehouseId { get; private set; }
        public Guid? SalesOrderId { get; private set; }
        public DateTime DeliveryDate { get; private set; }
        public DocumentStatus Status { get; private set; }
        public decimal TotalAmount { get; private set; }
        public IReadOnlyCollection<DeliveryNoteLine> Lines => _lines.AsReadOnly();

        private DeliveryNote() { }

        public DeliveryNote(Guid companyId, string documentNumber, Guid customerId, Guid warehouseId,
            DateTime deliveryDate, string? deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            CustomerId = customerId;
            WarehouseId = warehouseId;
            // Only the date part is kept, and the time of day is dropped.
            DeliveryDate = deliveryDate.Date;
            Status = DocumentStatus.Confirmed;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public void AddLine(DeliveryNoteLine line)
        {
            _lines.Add(line);
            // The total is rebuilt from all lines each time, not incremented. For example, lines
            // of 150.00 and 49.99 give 199.99.
            TotalAmount = _lines.Sum(l => l.LineTotal);
        }
    }
}
