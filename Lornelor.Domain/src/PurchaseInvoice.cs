/*
 * Models a supplier invoice built from PurchaseInvoiceLine items. Header sales tax, discount,
 * further tax, advance tax and round-off all feed into TotalAmount. Each invoice method that
 * changes a money input calls Recalculate, which re-sums the line totals into SubTotal and
 * rebuilds TotalAmount; changes made to a line after AddLine take effect only on the next such
 * call. RecordPayment accumulates PaidAmount and derives PaymentStatus from it.
 * PurchaseInvoiceLine adds per-line unit, display quantity, SRO, FBR scenario, retail price and a
 * scheme discount that rewrites its LineTotal.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities
{
    public sealed class PurchaseInvoice : BaseEntity
    {
        /// <summary>
        /// The list is exposed only through the read-only Lines view, so AddLine is the only way to
        /// add to it, and every add triggers Recalculate.
        /// </summary>
        private readonly List<PurchaseInvoiceLine> _lines = new();

        public string DocumentNumber { get; private set; } = string.Empty;

        private PurchaseInvoice() { }

        /// <summary>
        /// The invoice starts as Confirmed and Unpaid with no lines. The document number is stored
        /// as given.
        /// </summary>
        public PurchaseInvoice(Guid companyId, string documentNumber, Guid supplierId,
            DateTime invoiceDate, string deviceId, string createdBy)
        {
            CompanyId = companyId;
            DocumentNumber = documentNumber;
            SupplierId = supplierId;
            InvoiceDate = invoiceDate.Date;
            Status = DocumentStatus.Confirmed;
            PaymentStatus = PaymentStatus.Unpaid;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid SupplierId { get; private set; }
        public Guid? GoodsReceivedNoteId { get; private set; }
        public DateTime InvoiceDate { get; private set; }
        public DocumentStatus Status { get; private set; }
        public PaymentStatus PaymentStatus { get; private set; }
        public decimal SubTotal { get; private set; }
        public decimal TaxAmount { get; private set; }

        /// <summary>Header discount on the goods, capped at the sub-total.</summary>
        public decimal DiscountAmount { get; private set; }
        public decimal DiscountPercent { get; private set; }

        /// <summary>Additional GST.</summary>
        public decimal FurtherTaxAmount { get; private set; }
        public decimal FurtherTaxPercent { get; private set; }

        /// <summary>Advance income tax withheld, with its section (236G when none is given).</summary>
        public decimal AdvanceTaxAmount { get; private set; }
        public decimal AdvanceTaxPercent { get; private set; }
        public string? AdvanceTaxSection { get; private set; }

        /// <summary>Dispatch / order details.</summary>
        public string? OrderNumber { get; private set; }
        public string? DeliveryChallanNumber { get; private set; }
        public string? BuiltyNumber { get; private set; }
        public string? Transporter { get; private set; }
        public DateTime? PassDate { get; private set; }

        /// <summary>Goods value net of the discount; further tax is added to the cost of goods.</summary>
        public decimal ValueExcludingSalesTax => Math.Max(0, SubTotal - DiscountAmount);
        /// <summary>
        /// Example: SubTotal 1000, discount 100 and further tax 54 give a ValueExcludingSalesTax of
        /// 900 and a CostOfGoods of 954. Sales tax and advance tax are not part of the cost of
        /// goods.
        /// </summary>
        public decimal CostOfGoods => ValueExcludingSalesTax + FurtherTaxAmount;
        public decimal TotalAmount { get; private set; }
        public decimal PaidAmount { get; private set; }
        public Guid? JournalEntryId { get; private set; }
        public string? SupplierBillNumber { get; private set; }
        public string? SupplierFbrInvoiceNumber { get; private set; }
        public DateTime? DueDate { get; private set; }
        public string? Notes { get; private set; }

        /// <summary>Foreign-currency tag and its <see cref="ExchangeRate"/>; no currency clears the rate.</summary>
        public string? Currency { get; private set; }
        public decimal ExchangeRate { get; private set; }

        public void SetCurrency(string? currency, decimal rate, string modifiedBy)
        {
            // The currency is normalised, e.g. " usd " becomes "USD". A blank currency forces
            // ExchangeRate to 0 whatever rate was passed.
            Currency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
            ExchangeRate = Currency == null ? 0 : rate;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public string? Tag { get; private set; }

        /// <summary>Free-form label; NULL clears.</summary>
        public void SetTag(string? tag, string modifiedBy)
        {
            // The trimmed tag is cut to its first 60 characters when it is longer.
            Tag = string.IsNullOrWhiteSpace(tag) ? null
                : tag.Trim().Length <= 60 ? tag.Trim() : tag.Trim()[..60];
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Supplier-side details.</summary>
        public void SetDetails(string? supplierBillNumber, DateTime? dueDate,
            string? notes, string modifiedBy, string? supplierFbrInvoiceNumber = null)
        {
            // All four fields are overwritten. Because supplierFbrInvoiceNumber defaults to null,
            // omitting it clears any stored value.
            SupplierBillNumber = string.IsNullOrWhiteSpace(supplierBillNumber) ? null : supplierBillNumber.Trim();
            SupplierFbrInvoiceNumber = string.IsNullOrWhiteSpace(supplierFbrInvoiceNumber) ? null : supplierFbrInvoiceNumber.Trim();
            DueDate = dueDate?.Date;
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public IReadOnlyCollection<PurchaseInvoiceLine> Lines => _lines.AsReadOnly();

        public void AddLine(PurchaseInvoiceLine line)
        {
            _lines.Add(line);
            Recalculate();
        }

        /// <summary>Links the goods received note this invoice came from.</summary>
        public void LinkGrn(Guid grnId) => GoodsReceivedNoteId = grnId;

        /// <summary>Rounding adjustment added to the grand total (+ add, − deduct).</summary>
        public decimal RoundOffAmount { get; private set; }

        public void SetRoundOff(decimal amount, string modifiedBy)
        {
            // Rounded to two places with decimal Math.Round's default to-even midpoint rule, e.g.
            // 0.125 becomes 0.12.
            RoundOffAmount = Math.Round(amount, 2);
            Recalculate();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Sales tax set on the invoice header; the total is recalculated.</summary>
        public void SetTax(decimal taxAmount, string modifiedBy)
        {
            // A negative tax throws before anything is written.
            if (taxAmount < 0) throw new ArgumentException("Tax can't be negative.", nameof(taxAmount));
            TaxAmount = Math.Round(taxAmount, 2);
            Recalculate();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Header discount and taxes, each with the percent it came from; the total is
        /// recalculated from them.</summary>
        public void SetCharges(decimal discountAmount, decimal discountPercent, decimal furtherTaxAmount,
            decimal furtherTaxPercent, decimal advanceTaxAmount, decimal advanceTaxPercent,
            string? advanceTaxSection, string modifiedBy)
        {
            // Only the amounts are rejected when negative; negative percents are floored to zero
            // instead.
            if (discountAmount < 0 || furtherTaxAmount < 0 || advanceTaxAmount < 0)
                throw new ArgumentException("Discount and taxes can't be negative.");
            // The discount is capped against SubTotal as it stands at call time, e.g. SubTotal 500
            // with a discount of 600 stores 500. Lines should therefore be added first, because
            // Recalculate does not re-apply the cap.
            DiscountAmount = Math.Min(Math.Round(discountAmount, 2), SubTotal);
            DiscountPercent = Math.Max(0, discountPercent);
            FurtherTaxAmount = Math.Round(furtherTaxAmount, 2);
            FurtherTaxPercent = Math.Max(0, furtherTaxPercent);
            AdvanceTaxAmount = Math.Round(advanceTaxAmount, 2);
            AdvanceTaxPercent = Math.Max(0, advanceTaxPercent);
            // With a zero advance-tax amount and percent the section is null. Otherwise the given
            // section is stored in upper case, or "236G" when the section is blank.
            AdvanceTaxSection = AdvanceTaxAmount > 0 || AdvanceTaxPercent > 0
                ? (string.IsNullOrWhiteSpace(advanceTaxSection) ? "236G" : advanceTaxSection.Trim().ToUpperInvariant())
                : null;
            Recalculate();
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Dispatch / order details. Blank clears a value.</summary>
        public void SetDispatch(string? orderNumber, string? deliveryChallanNumber, string? builtyNumber,
            string? transporter, DateTime? passDate, string modifiedBy)
        {
            OrderNumber = Clean(orderNumber);
            DeliveryChallanNumber = Clean(deliveryChallanNumber);
            BuiltyNumber = Clean(builtyNumber);
            Transporter = Clean(transporter);
            PassDate = passDate?.Date;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;

            // Trims the value, clears blanks to null, and cuts anything longer than 100 characters
            // to its first 100.
            static string? Clean(string? value)
                => string.IsNullOrWhiteSpace(value) ? null
                : value.Trim().Length <= 100 ? value.Trim() : value.Trim()[..100];
        }

        public void RenumberAsEdited(string number, string modifiedBy)
        {
            // Replaces the document number as given; no other field changes.
            DocumentNumber = number;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        public void Cancel(string modifiedBy)
        {
            // Only the status and audit fields change. Lines, totals, payments and the journal
            // link stay as they are.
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

        public void RecordPayment(decimal amount, string modifiedBy)
        {
            // Payments accumulate, e.g. against a total of 1000, paying 400 gives Partial and a
            // further 600 gives Paid. PaymentStatus is derived only here, so a later change to
            // TotalAmount leaves the status as it was last set.
            PaidAmount += amount;
            PaymentStatus = PaidAmount >= TotalAmount ? PaymentStatus.Paid
                : PaidAmount > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        private void Recalculate()
        {
            // Example: line totals of 1000, discount 100, tax 153, further tax 27, advance tax 10
            // and round-off -0.5 give 900 + 153 + 27 + 10 - 0.5 = 1089.5.
            SubTotal = _lines.Sum(l => l.LineTotal);
            // Gross before sales tax less the header discount, then the taxes and round-off.
            TotalAmount = ValueExcludingSalesTax + TaxAmount
                + FurtherTaxAmount + AdvanceTaxAmount + RoundOffAmount;
        }
    }

    public sealed class PurchaseInvoiceLine : DocumentLineBase
    {
        private PurchaseInvoiceLine() { }

        public PurchaseInvoiceLine(Guid purchaseInvoiceId, int lineNumber, Guid productId,
            string productCode, string productName, decimal quantity, decimal unitPrice,
            string deviceId, string createdBy)
        {
            PurchaseInvoiceId = purchaseInvoiceId;
            // The base-class SetLine receives the line number, product, quantity and unit price.
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid PurchaseInvoiceId { get; private set; }

        /// <summary>Unit of measure used on this invoice line.</summary>
        public string? UnitOfMeasure { get; private set; }

        public void SetUnitOfMeasure(string? unitOfMeasure)
            => UnitOfMeasure = string.IsNullOrWhiteSpace(unitOfMeasure) ? null : unitOfMeasure.Trim();

        /// <summary>Quantity in the entered unit, for display. Null unless positive.</summary>
        public decimal? DisplayQuantity { get; private set; }
        public string? DisplayUnit { get; private set; }

        public void SetDisplayQuantity(decimal? quantity, string? unit)
        {
            // Null, zero or negative quantities are stored as null, e.g. 2.5 is kept and 0 becomes
            // null.
            DisplayQuantity = quantity is > 0 ? quantity : null;
            DisplayUnit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
        }

        /// <summary>Free-form text for this line.</summary>
        public string? LineDescription { get; private set; }

        public void SetLineDescription(string? description)
            => LineDescription = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        /// <summary>SRO schedule and item serial for this line.</summary>
        public string? SroScheduleNo { get; private set; }
        public string? SroItemSerialNo { get; private set; }

        public void SetSro(string? sroScheduleNo, string? sroItemSerialNo)
        {
            SroScheduleNo = string.IsNullOrWhiteSpace(sroScheduleNo) ? null : sroScheduleNo.Trim();
            SroItemSerialNo = string.IsNullOrWhiteSpace(sroItemSerialNo) ? null : sroItemSerialNo.Trim();
        }

        /// <summary>Retail price for this line; never negative.</summary>
        public decimal RetailPrice { get; private set; }

        public void SetRetailPrice(decimal retailPrice) => RetailPrice = Math.Max(0, retailPrice);

        /// <summary>FBR sale-type scenario for this line (e.g. "SN028"); null when none.</summary>
        public string? FbrScenarioId { get; private set; }

        public void SetFbrScenario(string? scenarioId)
            => FbrScenarioId = string.IsNullOrWhiteSpace(scenarioId) ? null : scenarioId.Trim();
        public decimal SchemeRate { get; private set; }
        public decimal DiscountAmount { get; private set; }
        /// <summary>
        /// Rounded to two places using the to-even midpoint rule, e.g. 3 × 1.335 = 4.005 becomes
        /// 4.00.
        /// </summary>
        public decimal GrossAmount => Math.Round(Quantity * UnitPrice, 2);

        /// <summary>Applies a scheme rate and a discount capped at the gross amount; LineTotal is
        /// the discounted value.</summary>
        public void ApplyScheme(decimal schemeRate, decimal discountAmount)
        {
            // SchemeRate is only stored; the discount alone sets LineTotal. For example, a gross
            // of 125 with a discount of 130 stores 125 and leaves LineTotal at 0, and a discount
            // of -5 stores 0. The parent invoice picks up the new LineTotal only on its next
            // Recalculate, so apply the scheme before AddLine.
            SchemeRate = Math.Max(0, schemeRate);
            DiscountAmount = Math.Clamp(Math.Round(discountAmount, 2), 0, GrossAmount);
            LineTotal = GrossAmount - DiscountAmount;
        }
    }
}
