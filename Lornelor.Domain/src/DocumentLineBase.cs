/*
 * Provides the fields every document line shares, plus two setters. Subclasses call SetLine from
 * their constructors to fill product, quantity and price and to derive LineTotal. The public
 * SetTracking stores batch, expiry and serial data, turning blank strings into null and trimming
 * the rest.
 */
using System;

namespace Lornelor.Domain.Entities
{
    public abstract class DocumentLineBase : BaseEntity
    {
        public int LineNumber { get; protected set; }
        public Guid ProductId { get; protected set; }
        public string ProductCode { get; protected set; } = string.Empty;
        public string ProductName { get; protected set; } = string.Empty;
        public decimal Quantity { get; protected set; }
        public decimal UnitPrice { get; protected set; }
        public decimal LineTotal { get; protected set; }
        public string? BatchNo { get; protected set; }
        public DateTime? ExpiryDate { get; protected set; }
        /// <summary>Comma-separated serial numbers captured at entry.</summary>
        public string? Serials { get; protected set; }

        protected DocumentLineBase() { }

        public void SetTracking(string? batchNo, DateTime? expiryDate, string? serials)
        {
            BatchNo = string.IsNullOrWhiteSpace(batchNo) ? null : batchNo.Trim();
            // Expiry keeps only its date, and a null expiry stays null.
            ExpiryDate = expiryDate?.Date;
            Serials = string.IsNullOrWhiteSpace(serials) ? null : serials.Trim();
        }

        protected void SetLine(int lineNumber, Guid productId, string productCode, string productName,
            decimal quantity, decimal unitPrice)
        {
            LineNumber = lineNumber;
            ProductId = productId;
            ProductCode = productCode;
            ProductName = productName;
            Quantity = quantity;
            UnitPrice = unitPrice;
            // The total is rounded to two decimals with banker's rounding, so 3 × 3.335 = 10.005
            // gives 10.00, not 10.01. Quantity and UnitPrice are stored unrounded.
            LineTotal = System.Math.Round(quantity * unitPrice, 2);
        }
    }
}
