/*
 * Models a supplier purchase order as a header that owns its lines and keeps running totals. A new
 * order starts in Draft with its date cut to midnight, lines come in through AddLine, which
 * re-derives the totals each time, and Confirm moves it to Confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class PurchaseOrder : BaseEntity
    {
        /// <summary>
        /// Owned only by this order. Outside code sees it through Lines as a read-only view, so
        /// AddLine is the only way in that keeps SubTotal and TotalAmount in step.
        /// </summary>
        private readonly List<PurchaseOrderLine> _lines = [];

        private PurchaseOrder() { }

        public PurchaseOrder(Guid companyId, string documentNumber, Guid supplierId, DateTime orderDate, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            SupplierId = supplierId;
            OrderDate = orderDate.Date;
            Status = DocumentStatus.Draft;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid SupplierId { get; private set; }
        public DateTime OrderDate { get; private set; }
        public DocumentStatus Status { get; private set; }
        public decimal SubTotal { get; private set; }
        public decimal TaxAmount { get; private set; }
        public decimal TotalAmount { get; private set; }
        public IReadOnlyCollection<PurchaseOrderLine> Lines => _lines.AsReadOnly();

        public void AddLine(PurchaseOrderLine line)
        {
            _lines.Add(line);
            // Re-sums every line rather than adding just the new one, so the totals always match
            // the whole list. Line numbers are not checked for gaps or repeats here.
            Recalculate();
        }

        public void Confirm(string modifiedBy)
        {
            // Sets the status whatever it was before and leaves lines and totals as they are.
            Status = DocumentStatus.Confirmed;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        private void Recalculate()
        {
            SubTotal = _lines.Sum(l => l.LineTotal);
            // TaxAmount is added as held. For example, lines of 40 and 60 with tax 0 give SubTotal
            // 100 and TotalAmount 100.
            TotalAmount = SubTotal + TaxAmount;
        }
    }

    public sealed class PurchaseOrderLine : DocumentLineBase
    {
        private PurchaseOrderLine() { }

        public PurchaseOrderLine(
            Guid purchaseOrderId,
            int lineNumber,
            Guid productId,
            string productCode,
            string productName,
            decimal quantity,
            decimal unitPrice,
            string deviceId,
            string createdBy)
        {
            PurchaseOrderId = purchaseOrderId;
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid PurchaseOrderId { get; private set; }
    }
}
