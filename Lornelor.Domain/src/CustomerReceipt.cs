/*
 * Records money received from a customer. Its values are fixed at construction, and afterwards
 * only two methods change it: LinkInvoice attaches an optional sales invoice, and SetJournalEntry
 * stores the journal entry id and stamps who made the change and when. Amount is stored exactly as
 * given, with no rounding or sign check.
 */
using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class CustomerReceipt : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public string DocumentNumber { get; private set; } = string.Empty;
        public Guid CustomerId { get; private set; }
        public Guid? SalesInvoiceId { get; private set; }
        public decimal Amount { get; private set; }
        public DateTime ReceiptDate { get; private set; }
        public string? Reference { get; private set; }
        public InvoicePaymentMode PaymentMode { get; private set; }
        public Guid? CollectedByUserId { get; private set; }
        public Guid? JournalEntryId { get; private set; }

        private CustomerReceipt() { }

        public CustomerReceipt(
            Guid companyId,
            string documentNumber,
            Guid customerId,
            decimal amount,
            DateTime receiptDate,
            string? reference,
            InvoicePaymentMode paymentMode,
            Guid? collectedByUserId,
            string? deviceId,
            string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            CustomerId = customerId;
            Amount = amount;
            // Only the date part is kept, so a receipt made at 14:30 is stored at midnight of that
            // day.
            ReceiptDate = receiptDate.Date;
            Reference = reference;
            PaymentMode = paymentMode;
            CollectedByUserId = collectedByUserId;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        /// <summary>
        /// This sets only the invoice link and leaves ModifiedOn and ModifiedBy as they are.
        /// </summary>
        public void LinkInvoice(Guid invoiceId) => SalesInvoiceId = invoiceId;

        public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
        {
            JournalEntryId = journalEntryId;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
