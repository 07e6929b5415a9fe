namespace Lornelor.Domain.Entities;

/// <summary>
/// A goods return credited to a customer, kept as its own entity separate from
/// sales invoices.
/// </summary>
public sealed class CustomerCreditNote : BaseEntity
{
    private readonly List<CustomerCreditNoteLine> _lines = new();

    public string DocumentNumber { get; private set; } = string.Empty;

    private CustomerCreditNote() { }

    public CustomerCreditNote(Guid companyId, string documentNumber, Guid customerId,
        decimal amount, DateTime creditDate, string? reason, string deviceId, string createdBy,
        decimal goodsAmount = 0m, decimal salesTaxAmount = 0m)
    {
        if (string.IsNullOrWhiteSpace(documentNumber)) throw new ArgumentException("Document number is required.", nameof(documentNumber));
        // Only Amount is required to be positive.
        if (amount <= 0m) throw new ArgumentException("Credit amount must be greater than zero.", nameof(amount));
        CompanyId = companyId;
        DocumentNumber = documentNumber.Trim();
        CustomerId = customerId;
        Amount = amount;
        // A zero or negative goods amount is derived from the amount, e.g. amount 118 with tax 18
        // gives 100.
        SubTotal = goodsAmount > 0m ? goodsAmount : amount - salesTaxAmount;
        TaxAmount = salesTaxAmount;
        // Only the date part of the credit date is kept.
        CreditDate = creditDate.Date;
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid CustomerId { get; private set; }
    public decimal Amount { get; private set; }
    public decimal SubTotal { get; private set; }
    public decimal TaxAmount { get; private set; }
    public DateTime CreditDate { get; private set; }
    public decimal RoundOffAmount { get; private set; }
    /// <summary>
    /// Replaces any earlier round-off rather than adding to it, rounding to 2 places. An amount of
    /// 100 with round-off 0.30 becomes 100.30; a later call with -0.20 makes it 99.80.
    /// </summary>
    public void SetRoundOff(decimal amount)
    {
        Amount += Math.Round(amount, 2) - RoundOffAmount;
        RoundOffAmount = Math.Round(amount, 2);
    }
    public string? Reason { get; private set; }
    /// <summary>
    /// The journal entry posted for this credit note, if any.
    /// </summary>
    public Guid? JournalEntryId { get; private set; }
    public IReadOnlyCollection<CustomerCreditNoteLine> Lines => _lines.AsReadOnly();

    /// <summary>
    /// The sales invoice this credit note was raised against. NULL = a standalone
    /// balance adjustment with no source invoice.
    /// </summary>
    public Guid? SalesInvoiceId { get; private set; }

    /// <summary>Free-text memo, e.g. "Quantity Dispute". Null when blank.</summary>
    public string? Memo { get; private set; }

    // ── FBR fields ───────────

    /// The FBR invoice number this credit note posted under.
    public string? FbrInvoiceNumber { get; private set; }
    /// Reference number for the posting.
    public string? FbrReferenceNumber { get; private set; }
    public DateTime? FbrPostedOn { get; private set; }
    /// Invoice data sent for the posting.
    public string? FbrInvoiceData { get; private set; }

    /// Adds a line.
    public void AddLine(CustomerCreditNoteLine line) => _lines.Add(line);

    public void SetSource(Guid? salesInvoiceId, string? memo, string modifiedBy)
    {
        // A null invoice id makes the note standalone. Blank memos are stored as null.
        SalesInvoiceId = salesInvoiceId;
        Memo = string.IsNullOrWhiteSpace(memo) ? null : memo.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkFbrPosted(string? fbrInvoiceNumber, string? referenceNumber, string? json, string modifiedBy)
    {
        FbrInvoiceNumber = fbrInvoiceNumber; FbrReferenceNumber = referenceNumber;
        // FbrPostedOn is stamped in UTC at call time; a repeat call overwrites every posting
        // field.
        FbrInvoiceData = json; FbrPostedOn = DateTime.UtcNow;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }

    public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
    {
        JournalEntryId = journalEntryId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void RenumberAsEdited(string number, string modifiedBy)
    {
        // The number is stored as passed, without trimming.
        DocumentNumber = number;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }
}

public sealed class CustomerCreditNoteLine : DocumentLineBase
{
    private CustomerCreditNoteLine() { }

    /// <summary>
    /// Creating a line does not add it to the note's Lines; AddLine does that.
    /// </summary>
    public CustomerCreditNoteLine(Guid customerCreditNoteId, int lineNumber, Guid productId,
        string productCode, string productName, decimal quantity, decimal unitPrice,
        string deviceId, string createdBy)
    {
        CustomerCreditNoteId = customerCreditNoteId;
        SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CustomerCreditNoteId { get; private set; }
}
