/*
 * Models a customer quotation as a header that owns its lines and keeps running totals. A new
 * quotation starts in Draft with its date cut to midnight, each AddLine re-derives SubTotal and
 * TotalAmount from all lines, and Confirm moves it to Confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class Quotation : BaseEntity
    {
        /// <summary>
        /// Private to the quotation and exposed only as the read-only Lines view, so totals can
        /// drift only if lines bypass AddLine.
        /// </summary>
        private readonly List<QuotationLine> _lines = [];

        private Quotation() { }

        public Quotation(Guid companyId, string documentNumber, Guid customerId, DateTime quotationDate, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            CustomerId = customerId;
            QuotationDate = quotationDate.Date;
            Status = DocumentStatus.Draft;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid CustomerId { get; private set; }
        public DateTime QuotationDate { get; private set; }
        public DocumentStatus Status { get; private set; }
        public decimal SubTotal { get; private set; }
        public decimal TaxAmount { get; private set; }
        public decimal TotalAmount { get; private set; }
        public IReadOnlyCollection<QuotationLine> Lines => _lines.AsReadOnly();

        public void AddLine(QuotationLine line)
        {
            _lines.Add(line);
            // Totals are rebuilt from the full list after each add. Two lines of 25 and 75 give
            // SubTotal 100, and a third of 10 gives 110.
            Recalculate();
        }

        public void Confirm(string modifiedBy)
        {
            // No status check is made, so calling it twice only refreshes ModifiedOn and
            // ModifiedBy.
            Status = DocumentStatus.Confirmed;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        private void Recalculate()
        {
            SubTotal = _lines.Sum(l => l.LineTotal);
            // TotalAmount is SubTotal plus whatever TaxAmount holds, so with tax 0 the two totals
            // are equal.
            TotalAmount = SubTotal + TaxAmount;
        }
    }

    public sealed class QuotationLine : DocumentLineBase
    {
        private QuotationLine() { }

        public QuotationLine(
            Guid quotationId,
            int lineNumber,
            Guid productId,
            string productCode,
            string productName,
            decimal quantity,
            decimal unitPrice,
            string deviceId,
            string createdBy)
        {
            QuotationId = quotationId;
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid QuotationId { get; private set; }
    }
}
