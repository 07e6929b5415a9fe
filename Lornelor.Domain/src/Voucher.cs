using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>An encoded Payment, Received or Journal Voucher. Carries its own lines; cancellation is a flag so the number is never reused.</summary>
public sealed class Voucher : Lornelor.Domain.Entities.BaseEntity
{
    private readonly List<VoucherLine> _lines = new();

    public System.Guid CompanyId { get; private set; }

    public string VoucherNumber { get; private set; } = string.Empty;

    public Lornelor.Domain.Enums.VoucherKind Kind { get; private set; }

    public Lornelor.Domain.Enums.VoucherMode Mode { get; private set; }

    public System.DateTime VoucherDate { get; private set; }

    public Lornelor.Domain.Enums.VoucherParty? Party { get; private set; }

    public System.Guid? CustomerId { get; private set; }

    public System.Guid? SupplierId { get; private set; }

    public System.Guid? AccountId { get; private set; }

    public System.Guid? CashBankAccountId { get; private set; }

    public decimal Amount { get; private set; }

    public string? Reference { get; private set; }

    public string? Narration { get; private set; }

    public System.Guid? JournalEntryId { get; private set; }

    public int Revision { get; private set; }

    private Voucher()
    {
    }

    /// <summary>
    /// The number must be non-blank and is stored trimmed. Everything else comes from the Set
    /// methods, so Amount stays 0 until SetDetails runs.
    /// </summary>
    public Voucher(System.Guid companyId, string voucherNumber, Lornelor.Domain.Enums.VoucherKind kind, string? deviceId, string? createdBy)
    {
        if (string.IsNullOrWhiteSpace(voucherNumber))
        {
            throw new System.ArgumentException("Voucher number is required.", nameof(voucherNumber));
        }

        CompanyId = companyId;
        VoucherNumber = voucherNumber.Trim();
        Kind = kind;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    /// <summary>Re-points the voucher's account — e.g. to correct a Cash ↔ Bank mistake without re-encoding.</summary>
    public void MoveAccount(System.Guid accountId, string? modifiedBy)
    {
        // Changes only the header account. Lines keep their own AccountId, and Revision is not
        // incremented.
        AccountId = accountId;
        ModifiedOn = System.DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }


    public bool IsCancelled { get; private set; }

    public System.DateTime? CancelledOn { get; private set; }

    public string? CancelReason { get; private set; }

    // Payment-voucher payment details: method + who is being paid.
    public Lornelor.Domain.Enums.VoucherPaymentMethod PaymentMethod { get; private set; }

    public string? PayeeName { get; private set; }

    public decimal WithholdingAmount { get; private set; }

    public string? WithholdingSection { get; private set; }

    public string? WithholdingExemption { get; private set; }

    // Discount Allowed voucher — stored as its own detail so it can be edited
    // without re-creating the voucher.
    public decimal DiscountAmount { get; private set; }

    /// <summary>A user-typed label for this entry (e.g. "March rent"). Null = no tag.</summary>
    public string? Tag { get; private set; }

    /// <summary>Sets or clears the free-text tag the user sees on lists. Empty/whitespace clears
    /// it (so there's one clean "no tag" state). Capped at 60 chars so a rogue paste can't make
    /// the list unreadable.</summary>
    public void SetTag(string? tag, string? modifiedBy)
    {
        // Blank input clears the tag. Otherwise the trimmed text is cut to 60 characters, so "
        // March rent  " becomes "March rent" and a 75-character tag keeps its first 60.
        Tag = string.IsNullOrWhiteSpace(tag) ? null : tag.Trim()[..Math.Min(60, tag.Trim().Length)];
        Touch(modifiedBy);
    }

    public void SetDiscount(decimal discount, string? modifiedBy)
    {
        DiscountAmount = discount;
        Touch(modifiedBy);
    }

    // Payee AT-L check — a snapshot of the status and dates recorded with the voucher.
    // Null fields = no check was recorded.
    public string? PayeeAtlStatus { get; private set; }

    /// <summary>Set when the voucher is created from an imported bank statement. The key identifies one
    /// bank row; it is capped at 300 chars.</summary>
    public string? ImportKey { get; private set; }

    /// <summary>
    /// importKey must be non-null and is not trimmed. A 350-character key is stored as its first
    /// 300.
    /// </summary>
    public void MarkImported(string importKey, string? modifiedBy)
    { ImportKey = importKey.Length > 300 ? importKey[..300] : importKey; Touch(modifiedBy); }

    // Sales-tax withheld on this voucher, with the basis text for the audit trail.
    // A negative amount is stored as zero; the basis is capped at 300 chars.
    public decimal SalesTaxWithheld { get; private set; }

    public string? SalesTaxWithholdingBasis { get; private set; }

    public void SetSalesTaxWithheld(decimal amount, string? basis, string? modifiedBy)
    {
        // A negative amount is stored as zero: -15 becomes 0, while 15 is kept.
        SalesTaxWithheld = amount < 0m ? 0m : amount;
        // The basis is trimmed before the 300-character cap, so surrounding spaces do not count
        // toward it.
        SalesTaxWithholdingBasis = string.IsNullOrWhiteSpace(basis) ? null : (basis.Trim().Length > 300 ? basis.Trim()[..300] : basis.Trim());
        Touch(modifiedBy);
    }

    public System.DateTime? PayeeAtlCheckedAt { get; private set; }

    public System.DateTime? PayeeAtlListDate { get; private set; }

    /// <summary>Records what the AT-L lookup returned for this voucher. Pass a null
    /// <paramref name="status"/> to clear the snapshot. Both dates are stored with an
    /// unspecified kind.</summary>
    public void SetPayeeAtl(string? status, System.DateTime? checkedAt, System.DateTime? listDate, string? modifiedBy)
    {
        // A blank status also clears both dates, even when dates were passed, so a date is never
        // stored without a status.
        PayeeAtlStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim();
        // SpecifyKind only relabels the kind. The clock time is not converted.
        PayeeAtlCheckedAt = PayeeAtlStatus is null || checkedAt is null ? null : System.DateTime.SpecifyKind(checkedAt.Value, System.DateTimeKind.Unspecified);
        PayeeAtlListDate = PayeeAtlStatus is null || listDate is null ? null : System.DateTime.SpecifyKind(listDate.Value, System.DateTimeKind.Unspecified);
        Touch(modifiedBy);
    }

    public void SetWithholdingDetails(string? section, string? exemption, string? modifiedBy)
    {
        WithholdingSection = string.IsNullOrWhiteSpace(section) ? null : section.Trim();
        WithholdingExemption = string.IsNullOrWhiteSpace(exemption) ? null : exemption.Trim();
        Touch(modifiedBy);
    }

    public IReadOnlyCollection<VoucherLine> Lines => _lines.AsReadOnly();

    // Foreign-currency voucher — the rate and the foreign-currency amount. The Amount field
    // still holds the local value. Null Currency = an ordinary voucher.
    public string? Currency { get; private set; }

    public decimal ExchangeRate { get; private set; }

    public decimal ForeignAmount { get; private set; }
    public void SetCurrency(string? currency, decimal rate, decimal foreignAmount, string? modifiedBy)
    {
        // The code is trimmed and upper-cased, so " usd " becomes "USD". A blank currency zeroes
        // the rate and the foreign amount.
        Currency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
        ExchangeRate = Currency is null ? 0m : rate;
        ForeignAmount = Currency is null ? 0m : foreignAmount;
        Touch(modifiedBy);
    }

    // Project/cost-centre tag.
    public System.Guid? CostCentreId { get; private set; }

    public void SetCostCentre(System.Guid? costCentreId, string? modifiedBy)
    { CostCentreId = costCentreId; Touch(modifiedBy); }

    // Cheque details — the cheque date and the bank it was drawn on.
    public System.DateTime? ChequeDate { get; private set; }

    public string? ChequeBank { get; private set; }

    public void SetCheque(System.DateTime? chequeDate, string? chequeBank, string? modifiedBy)
    {
        // Only the date part of the cheque date is kept.
        ChequeDate = chequeDate?.Date;
        ChequeBank = string.IsNullOrWhiteSpace(chequeBank) ? null : chequeBank.Trim();
        Touch(modifiedBy);
    }

    // Sales tax recorded on this voucher for reporting; setting it does not change the lines.
    public decimal SalesTax { get; private set; }

    public void SetSalesTax(decimal salesTax, string? modifiedBy)
    { SalesTax = salesTax; Touch(modifiedBy); }

    // Auto-reversal — the date the entry is reversed on and the reversal's journal entry.
    public System.DateTime? ReverseOn { get; private set; }

    public System.Guid? ReversalJournalEntryId { get; private set; }

    public void SetAutoReversal(System.DateTime? reverseOn, System.Guid? reversalJournalEntryId, string? modifiedBy)
    { ReverseOn = reverseOn?.Date; ReversalJournalEntryId = reversalJournalEntryId; Touch(modifiedBy); }

    // Employee reimbursement — who the amount reimburses, and (on the payment that settles it) the
    // expense voucher it closes.
    public System.Guid? EmployeeId { get; private set; }

    public System.Guid? SettlesVoucherId { get; private set; }

    public void SetEmployee(System.Guid? employeeId, System.Guid? settlesVoucherId, string? modifiedBy)
    { EmployeeId = employeeId; SettlesVoucherId = settlesVoucherId; Touch(modifiedBy); }

    /// <summary>
    /// withholding defaults to 0, so a call that omits it resets any earlier withholding to zero.
    /// </summary>
    public void SetPayment(Lornelor.Domain.Enums.VoucherPaymentMethod method, string? payeeName, string? modifiedBy, decimal withholding = 0m)
    {
        WithholdingAmount = withholding;
        PaymentMethod = method;
        PayeeName = string.IsNullOrWhiteSpace(payeeName) ? null : payeeName.Trim();
        Touch(modifiedBy);
    }

    public void SetDetails(Lornelor.Domain.Enums.VoucherMode mode, System.DateTime voucherDate, Lornelor.Domain.Enums.VoucherParty? party, System.Guid? customerId, System.Guid? supplierId, System.Guid? accountId, System.Guid? cashBankAccountId, decimal amount, string? reference, string? narration, string? modifiedBy)
    {
        // A zero or negative amount throws before any field changes, so a failed call leaves the
        // voucher as it was.
        if (amount <= 0m)
        {
            throw new System.ArgumentException("Voucher amount must be greater than zero.", nameof(amount));
        }

        Mode = mode;
        // The time of day is dropped from the voucher date.
        VoucherDate = voucherDate.Date;
        Party = party;
        CustomerId = customerId;
        SupplierId = supplierId;
        AccountId = accountId;
        CashBankAccountId = cashBankAccountId;
        Amount = amount;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        Narration = string.IsNullOrWhiteSpace(narration) ? null : narration.Trim();
        Touch(modifiedBy);
    }

    public void AddLine(VoucherLine line)
    {
        // Lines are kept in call order. They are not renumbered, checked against Amount or
        // balanced here. Call ClearLines first to replace the set.
        _lines.Add(line);
    }

    public void ClearLines()
    {
        _lines.Clear();
    }

    public void SetJournalEntry(System.Guid? journalEntryId, string? modifiedBy)
    {
        JournalEntryId = journalEntryId;
        Touch(modifiedBy);
    }

    public void MarkModified(string? modifiedBy)
    {
        // Only this method increments Revision. The other setters just stamp the modification
        // fields.
        Revision++;
        Touch(modifiedBy);
    }

    public void Cancel(System.DateTime cancelledOn, string? reason, string? modifiedBy)
    {
        // A second cancel throws, so the first CancelledOn and reason are kept.
        if (IsCancelled)
        {
            throw new System.InvalidOperationException("Voucher is already cancelled.");
        }

        IsCancelled = true;
        // Stored exactly as given, time included, unlike VoucherDate.
        CancelledOn = cancelledOn;
        CancelReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        Touch(modifiedBy);
    }

    private void Touch(string? modifiedBy)
    {
        ModifiedOn = System.DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
