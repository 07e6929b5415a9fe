/*
 * Keeps one sales invoice: its header, lines, a stacked discount and tax set, charges, payment
 * state and the state of posting to FBR. Each change to lines, charges or taxes runs through
 * Recalculate. It takes SubTotal from the lines, or keeps the current SubTotal when there are
 * none. It then derives the discount and tax amounts from the stored percentages and sums
 * everything into TotalAmount. Setters that take amounts first turn them into percentages, so the
 * next Recalculate gives the same amounts back. Payment status is worked out only when a payment
 * is recorded or when collection is cleared.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class SalesInvoice : BaseEntity
{
    /// <summary>
    /// Changed only by AddLine and ClearLines, and each of them calls Recalculate straight after.
    /// </summary>
    private readonly List<SalesInvoiceLine> _lines = new();

    public string InvoiceNumber { get; private set; } = string.Empty;
    public string CustomerName { get; private set; } = string.Empty;

    private SalesInvoice() { }

    public SalesInvoice(
        Guid companyId,
        string invoiceNumber,
        Guid? customerId,
        string customerName,
        DateTime invoiceDate,
        DocumentStatus status,
        string deviceId,
        string createdBy)
    {
        // Whitespace-only values are rejected as well as null or empty ones, and the value that is
        // stored is trimmed.
        if (string.IsNullOrWhiteSpace(invoiceNumber))
        {
            throw new ArgumentException("Invoice number is required.", nameof(invoiceNumber));
        }

        if (string.IsNullOrWhiteSpace(customerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(customerName));
        }

        CompanyId = companyId;
        InvoiceNumber = invoiceNumber.Trim();
        CustomerId = customerId;
        CustomerName = customerName.Trim();
        // Only the calendar date is stored, so any time of day passed in is dropped.
        InvoiceDate = invoiceDate.Date;
        Status = status;
        // A new invoice always starts Unpaid with PaidAmount at zero, whatever status it is
        // created with.
        PaymentStatus = PaymentStatus.Unpaid;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid? CustomerId { get; private set; }
    public Guid? WarehouseId { get; private set; }
    public Guid? SalesOrderId { get; private set; }
    public Guid? DeliveryNoteId { get; private set; }
    public DateTime InvoiceDate { get; private set; }
    public DateTime? DueDate { get; private set; }
    public DocumentStatus Status { get; private set; }
    public PaymentStatus PaymentStatus { get; private set; }
    public decimal SubTotal { get; private set; }
    public decimal TaxAmount { get; private set; }     // Sales Tax
    public decimal FurtherTaxAmount { get; private set; } // Further tax
    public decimal FedPayableAmount { get; private set; } // Federal excise duty
    public decimal AdvanceTaxAmount { get; private set; } // Advance income tax
    public decimal DiscountAmount { get; private set; }
    public decimal SalesTaxPercent { get; private set; }
    public decimal FurtherTaxPercent { get; private set; }
    public decimal FedPercent { get; private set; }
    public decimal AdvanceTaxPercent { get; private set; }
    public decimal DiscountPercent { get; private set; }
    public decimal TotalAmount { get; private set; }
    public decimal PaidAmount { get; private set; }
    public decimal CostOfGoodsSold { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public string? Description { get; private set; }
    public bool PostToFbr { get; private set; }
    public string? FbrInvoiceData { get; private set; }

    /// <summary>FBR scenario id (SN code) of this invoice's sale type.</summary>
    public string? FbrScenarioId { get; private set; }

    public string? FbrInvoiceNumber { get; private set; }
    public DateTime? FbrPostedOn { get; private set; }
    public string? FbrPostError { get; private set; }
    public bool IsPosSale { get; private set; }
    public string? PosTokenNumber { get; private set; }
    public PosPaymentMethod? PosPaymentMethod { get; private set; }
    public InvoicePaymentMode? PaymentMode { get; private set; }
    public Guid? CollectedByUserId { get; private set; }

    // Delivery-challan / freight fields (all optional).
    public string? CustomerOrderNumber { get; private set; }
    public DateTime? CustomerOrderDate { get; private set; }
    public string? DeliveryChallanNumber { get; private set; }
    public string? BuiltyNumber { get; private set; }
    public string? Transporter { get; private set; }

    // Optional detail fields: pass date, buyer ATL status and advance tax section.
    public DateTime? PassDate { get; private set; }
    public string? BuyerAtlStatus { get; private set; }
    public DateTime? BuyerAtlCheckedOn { get; private set; }
    public bool? BuyerOnIncomeTaxAtl { get; private set; }
    public DateTime? IncomeTaxAtlCheckedOn { get; private set; }
    public string? AdvanceTaxSection { get; private set; }
    /// <summary>Value excluding sales tax = goods net of discount, before tax.</summary>
    public decimal ValueExcludingSalesTax => Math.Max(0, SubTotal - DiscountAmount);
    public IReadOnlyCollection<SalesInvoiceLine> Lines => _lines.AsReadOnly();
    /// <summary>
    /// A non-null PaymentMode is what marks the invoice as collected on issue.
    /// </summary>
    public bool IsCollectedOnIssue => PaymentMode is not null;

    public void AddLine(SalesInvoiceLine line)
    {
        _lines.Add(line);
        // Recalculate runs on every add, so the totals stay current as lines are added one at a
        // time.
        Recalculate();
    }

    /// <summary>Assigns the warehouse.</summary>
    public void SetWarehouse(Guid warehouseId) => WarehouseId = warehouseId;

    // Customer note, delivery address and salesman.
    public string? CustomerNote { get; private set; }
    public string? DeliverTo { get; private set; }
    public Guid? SalesmanId { get; private set; }
    public string? SalesmanName { get; private set; }

    // Delivery and extra charges added to the invoice total.
    public decimal DeliveryCharges { get; private set; }
    /// <summary>Serialised extra charges (JSON).</summary>
    public string? ExtraChargesJson { get; private set; }
    public decimal ExtraChargesTotal { get; private set; }

    public void SetSalesman(Guid? salesmanId, string? salesmanName, string modifiedBy)
    {
        // Guid.Empty counts as no salesman. The name is kept only when an id remains, so a name
        // passed without an id is dropped.
        SalesmanId = salesmanId.HasValue && salesmanId.Value != Guid.Empty ? salesmanId.Value : null;
        SalesmanName = SalesmanId is null || string.IsNullOrWhiteSpace(salesmanName) ? null : salesmanName.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetExtraCharges(string? json, decimal total, string modifiedBy)
    {
        // The JSON is kept only when the total is positive. A zero or negative total clears it,
        // and the stored total is rounded to 2 decimals and floored at 0.
        ExtraChargesJson = total > 0 ? json : null;
        ExtraChargesTotal = Math.Max(0, Math.Round(total, 2));
        Recalculate();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Serialised custom fields (JSON).</summary>
    public string? CustomFieldsJson { get; private set; }

    public void SetCustomFields(string? json, string modifiedBy)
    {
        CustomFieldsJson = string.IsNullOrWhiteSpace(json) ? null : json;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Free-form tag/label for the invoice (up to 60 characters).</summary>
    public string? Tag { get; private set; }

    /// <summary>Sales Order this invoice was built from (null when none was selected).</summary>
    public Guid? SourceOrderId { get; private set; }

    public void SetSourceOrder(Guid? orderId, string modifiedBy)
    {
        SourceOrderId = orderId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetTag(string? tag, string modifiedBy)
    {
        // The tag is trimmed first and then cut to its first 60 characters.
        Tag = string.IsNullOrWhiteSpace(tag) ? null : (tag.Trim().Length > 60 ? tag.Trim()[..60] : tag.Trim());
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Round-to-rupee adjustment applied to <see cref="TotalAmount"/>.</summary>
    public decimal RoundOffAmount { get; private set; }

    public void RoundToRupee(bool on, string modifiedBy)
    {
        // The old round-off is cleared before Recalculate so it doesn't go into the gross being
        // rounded. For example, 1234.50 rounds to 1235 with RoundOffAmount 0.50, and 1234.49
        // rounds to 1234 with -0.49. Later Recalculate calls add the stored RoundOffAmount again
        // without working it out anew.
        RoundOffAmount = 0m;
        Recalculate();
        if (on)
        {
            var gross = TotalAmount;
            RoundOffAmount = Math.Round(gross, 0, MidpointRounding.AwayFromZero) - gross;
            TotalAmount = gross + RoundOffAmount;
        }

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetDeliveryCharges(decimal amount, string modifiedBy)
    {
        // Negative amounts become 0, and the value is rounded to 2 decimals before it goes into
        // TotalAmount.
        DeliveryCharges = Math.Max(0m, Math.Round(amount, 2));
        Recalculate();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Split-tender POS payment: cash part.</summary>
    public decimal PosCashPaid { get; private set; }
    public decimal PosCardPaid { get; private set; }
    public decimal PosWalletPaid { get; private set; }

    public void SetPosPayments(decimal cash, decimal card, decimal wallet, string modifiedBy)
    {
        // Each tender is rounded to 2 decimals and floored at 0. These parts are only stored here:
        // they don't change PaidAmount or PaymentStatus.
        PosCashPaid = Math.Max(0m, Math.Round(cash, 2));
        PosCardPaid = Math.Max(0m, Math.Round(card, 2));
        PosWalletPaid = Math.Max(0m, Math.Round(wallet, 2));
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetCustomerNote(string? note, string? deliverTo, string modifiedBy)
    {
        CustomerNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        DeliverTo = string.IsNullOrWhiteSpace(deliverTo) ? null : deliverTo.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Updates the delivery-challan / freight fields. All optional — pass nulls to clear.</summary>
    public void SetReferences(
        string? customerOrderNumber,
        DateTime? customerOrderDate,
        string? deliveryChallanNumber,
        string? builtyNumber,
        string? transporter,
        string modifiedBy)
    {
        CustomerOrderNumber = Clean(customerOrderNumber);
        // Only the date part is kept, and null clears it.
        CustomerOrderDate = customerOrderDate?.Date;
        DeliveryChallanNumber = Clean(deliveryChallanNumber);
        BuiltyNumber = Clean(builtyNumber);
        Transporter = Clean(transporter);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetPassDate(DateTime? passDate) => PassDate = passDate?.Date;

    /// <summary>Dispatch load sheet the invoice belongs to (null = standalone).</summary>
    public Guid? LoadSheetId { get; private set; }

    public void SetLoadSheet(Guid? loadSheetId) => LoadSheetId = loadSheetId;

    public void SetBuyerAtl(string? status, DateTime? checkedOn, string modifiedBy)
    {
        BuyerAtlStatus = Clean(status);
        // The checked-on date is kept only while a status remains after cleaning. A blank status
        // clears both values.
        BuyerAtlCheckedOn = BuyerAtlStatus is null ? null : checkedOn?.Date;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetBuyerIncomeTaxAtl(bool? onList, DateTime? checkedOn, string modifiedBy)
    {
        BuyerOnIncomeTaxAtl = onList;
        // As with the sales-tax status, the checked date is dropped when the on-list flag is null.
        IncomeTaxAtlCheckedOn = onList is null ? null : checkedOn?.Date;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetAdvanceTaxSection(string? section, string modifiedBy)
    {
        AdvanceTaxSection = Clean(section);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetFbrScenario(string? scenarioId, string modifiedBy)
    {
        FbrScenarioId = Clean(scenarioId);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Turns null, empty or whitespace into null and trims anything else. The reference, status,
    /// section and scenario setters all use it.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public void SetTaxAndDiscount(decimal taxAmount, decimal discountAmount, string modifiedBy)
    {
        // Negative inputs are floored at 0 before the percentages are worked out.
        TaxAmount = Math.Max(0m, taxAmount);
        DiscountAmount = Math.Max(0m, discountAmount);
        // Recalculate rebuilds the amounts from the percentages, so they are seeded here first.
        // For example, SubTotal 1000, discount 100 and tax 162 give 10% and 18% on a basis of 900,
        // which Recalculate turns back into 100 and 162. If SubTotal is 0 or less, the old
        // percentages stay and the amounts passed in are replaced by ones derived from them.
        BackfillPercentsFromAmounts();
        Recalculate();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Sets all five stacked adjustments in one step from separate amounts
    /// (sales tax, further tax, FED, advance tax and discount).
    /// </summary>
    public void SetExtendedTaxes(
        decimal salesTaxAmount,
        decimal furtherTaxAmount,
        decimal fedPayableAmount,
        decimal advanceTaxAmount,
        decimal discountAmount,
        string modifiedBy)
    {
        // All five amounts are floored at 0 and then go through the same steps as
        // SetTaxAndDiscount: backfill the percentages, then Recalculate.
        TaxAmount = Math.Max(0m, salesTaxAmount);
        FurtherTaxAmount = Math.Max(0m, furtherTaxAmount);
        FedPayableAmount = Math.Max(0m, fedPayableAmount);
        AdvanceTaxAmount = Math.Max(0m, advanceTaxAmount);
        DiscountAmount = Math.Max(0m, discountAmount);
        BackfillPercentsFromAmounts();
        Recalculate();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Sales-tax / further-tax / FED / advance-tax / discount stack entered as percentages.</summary>
    public void SetTaxPercents(decimal salesTaxPercent, decimal furtherTaxPercent, decimal fedPercent, decimal advanceTaxPercent, decimal discountPercent, string modifiedBy)
    {
        // Negative percentages become 0. The amounts are derived from these right away, and
        // Recalculate derives them again when it builds the total.
        SalesTaxPercent = Math.Max(0m, salesTaxPercent);
        FurtherTaxPercent = Math.Max(0m, furtherTaxPercent);
        FedPercent = Math.Max(0m, fedPercent);
        AdvanceTaxPercent = Math.Max(0m, advanceTaxPercent);
        DiscountPercent = Math.Max(0m, discountPercent);
        RecalculateTaxAmountsFromPercents();
        Recalculate();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetCostOfGoodsSold(decimal cogs, string modifiedBy)
    {
        // Stored as given, without clamping or rounding. It plays no part in TotalAmount.
        CostOfGoodsSold = cogs;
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
        // The amount is added as given. Paid means PaidAmount is at least TotalAmount, Partial
        // means it is above zero, and anything else is Unpaid. For example, Total 500 and a
        // payment of 200 give Partial; a further 300 gives Paid. With a total of 0 and nothing
        // paid, the result is Paid.
        PaidAmount += amount;
        PaymentStatus = PaidAmount >= TotalAmount ? PaymentStatus.Paid : (PaidAmount > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetDescription(string description, string modifiedBy)
    {
        // The description must not be null, because it is trimmed.
        Description = description.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetDueDate(DateTime? dueDate, string modifiedBy)
    {
        DueDate = dueDate?.Date;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetPaymentCollection(InvoicePaymentMode? paymentMode, string modifiedBy)
    {
        PaymentMode = paymentMode;
        // Clearing the mode resets the payment to zero and Unpaid. Setting a mode records no
        // payment; MarkCollectedOnIssue does that.
        if (paymentMode is null)
        {
            PaidAmount = 0m;
            PaymentStatus = PaymentStatus.Unpaid;
        }

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkCollectedOnIssue(string modifiedBy)
    {
        // A mode must already be set. The full current TotalAmount is then added on top of any
        // PaidAmount already recorded.
        if (PaymentMode is null)
        {
            throw new InvalidOperationException("Payment mode is required to mark an invoice as paid on issue.");
        }

        RecordPayment(TotalAmount, modifiedBy);
    }

    public void SetCollectedBy(Guid? collectedByUserId, string modifiedBy)
    {
        CollectedByUserId = collectedByUserId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetFbrData(bool postToFbr, string? fbrInvoiceDataJson, string modifiedBy)
    {
        PostToFbr = postToFbr;
        // The JSON is stored exactly as passed, and a null value clears it.
        FbrInvoiceData = fbrInvoiceDataJson;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Re-numbers an invoice when it's edited.
    /// </summary>
    public void RenumberAsEdited(string number, string modifiedBy)
    {
        // The number is stored as passed, without the trimming and blank check the constructor
        // applies.
        InvoiceNumber = number;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkFbrPosted(string modifiedBy, string? fbrInvoiceNumber = null)
    {
        // A successful post clears any earlier error. The FBR number is overwritten only when a
        // non-blank one is supplied, so otherwise an earlier number stays.
        FbrPostedOn = DateTime.UtcNow;
        FbrPostError = null;
        if (!string.IsNullOrWhiteSpace(fbrInvoiceNumber))
        {
            FbrInvoiceNumber = fbrInvoiceNumber.Trim();
        }
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkFbrPostFailed(string error, string modifiedBy)
    {
        // FbrPostedOn is left untouched, so a failure that follows an earlier success keeps that
        // earlier timestamp.
        FbrPostError = error;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkAsPosDraft(string modifiedBy)
    {
        // Only the POS flag is set. The token, payment method, status and payment stay as they
        // are.
        IsPosSale = true;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkAsPosSale(string tokenNumber, PosPaymentMethod paymentMethod, decimal amountPaid, string modifiedBy)
    {
        IsPosSale = true;
        PosTokenNumber = tokenNumber;
        PosPaymentMethod = paymentMethod;
        // The status is set to Confirmed directly from any status, without Confirm's Draft check.
        // The payment is then recorded against the TotalAmount as it stands.
        Status = DocumentStatus.Confirmed;
        RecordPayment(amountPaid, modifiedBy);

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void Confirm(string modifiedBy)
    {
        // Confirming is allowed only from Draft. Any other status, Cancelled included, throws.
        if (Status != DocumentStatus.Draft)
        {
            throw new InvalidOperationException("Only draft invoices can be confirmed.");
        }

        Status = DocumentStatus.Confirmed;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>Voids the invoice, appending the reason to the description.</summary>
    public void Cancel(string modifiedBy, string? reason = null)
    {
        // An invoice can be voided from any status except Cancelled, and voiding it a second time
        // throws.
        if (Status == DocumentStatus.Cancelled)
        {
            throw new InvalidOperationException("Invoice is already voided.");
        }

        Status = DocumentStatus.Cancelled;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            var suffix = reason.Trim();
            // The reason is added on a new line after any existing description, or becomes the
            // whole description when there is none.
            Description = string.IsNullOrWhiteSpace(Description) ? $"VOIDED: {suffix}" : $"{Description}\nVOIDED: {suffix}";
        }

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void UpdateCustomer(Guid customerId, string customerName, string modifiedBy)
    {
        // Unlike the constructor, this doesn't reject a blank name; it only trims it.
        CustomerId = customerId;
        CustomerName = customerName.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void ClearLines(string modifiedBy)
    {
        _lines.Clear();
        // With no lines left, Recalculate keeps the previous SubTotal instead of setting it to
        // zero, and rebuilds only the taxes and TotalAmount.
        Recalculate();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetLegacyTotal(decimal totalAmount, string modifiedBy)
    {
        // Both values are set directly, without Recalculate. Because an invoice with no lines
        // keeps its SubTotal, a later Recalculate uses this figure as its base and rebuilds
        // TotalAmount on top of it.
        SubTotal = totalAmount;
        TotalAmount = totalAmount;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    private void Recalculate()
    {
        // SubTotal is rebuilt only from lines. With no lines, the current SubTotal is kept, which
        // lets a total set through SetLegacyTotal survive.
        SubTotal = _lines.Count > 0 ? _lines.Sum(l => l.LineTotal) : SubTotal;
        RecalculateTaxAmountsFromPercents();
        // Example: SubTotal 1000 and 10% discount leave a basis of 900. Sales tax at 18% adds 162
        // and further tax at 3% adds 27. Advance tax at 1% of 1089 adds 10.89. Delivery charges
        // add 50. The total is 1149.89.
        TotalAmount = ValueExcludingSalesTax + TaxAmount + FurtherTaxAmount + FedPayableAmount + AdvanceTaxAmount + DeliveryCharges + ExtraChargesTotal + RoundOffAmount;
    }

    /// <summary>Derives the discount and tax amounts from their percentages; advance tax is taken on the value including the other taxes.</summary>
    private void RecalculateTaxAmountsFromPercents()
    {
        // The discount is worked out first because ValueExcludingSalesTax, the basis for the other
        // taxes, subtracts it.
        DiscountAmount = AmountFromPercent(SubTotal, DiscountPercent);
        var basis = ValueExcludingSalesTax;
        TaxAmount = AmountFromPercent(basis, SalesTaxPercent);
        FurtherTaxAmount = AmountFromPercent(basis, FurtherTaxPercent);
        FedPayableAmount = AmountFromPercent(basis, FedPercent);
        // Advance tax is charged on the basis plus the three taxes above it, so those three must
        // be set before this line runs.
        AdvanceTaxAmount = AmountFromPercent(basis + TaxAmount + FurtherTaxAmount + FedPayableAmount, AdvanceTaxPercent);
    }

    /// <summary>Seeds the percentages from absolute amounts, on the same bases used to derive them.</summary>
    private void BackfillPercentsFromAmounts()
    {
        // This guard avoids dividing by a zero base. In that case all percentages are left as they
        // were.
        if (SubTotal <= 0m)
        {
            return;
        }

        DiscountPercent = PercentFromAmount(SubTotal, DiscountAmount);
        var basis = ValueExcludingSalesTax;
        SalesTaxPercent = PercentFromAmount(basis, TaxAmount);
        FurtherTaxPercent = PercentFromAmount(basis, FurtherTaxAmount);
        FedPercent = PercentFromAmount(basis, FedPayableAmount);
        AdvanceTaxPercent = PercentFromAmount(basis + TaxAmount + FurtherTaxAmount + FedPayableAmount, AdvanceTaxAmount);
    }

    private static decimal AmountFromPercent(decimal baseAmount, decimal percent)
        => Math.Round(Math.Max(0m, baseAmount) * Math.Max(0m, percent) / 100m, 2, MidpointRounding.AwayFromZero);

    private static decimal PercentFromAmount(decimal baseAmount, decimal amount)
        => baseAmount > 0m ? Math.Round(Math.Max(0m, amount) / baseAmount * 100m, 4) : 0m;
}
