using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Every GetNext* call advances its counter, so a number taken and then discarded leaves a gap in
/// that sequence.
/// </summary>
public sealed class Company : BaseEntity
{
    public string Name { get; private set; } = string.Empty;

    private Company() { }

    /// <summary>
    /// Only the name is validated and trimmed; device and creator ids are stored as given. A new
    /// company starts with setup incomplete.
    /// </summary>
    public Company(string name, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Company name cannot be empty.", nameof(name));
        Name = name.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
        IsSetupComplete = false;
    }

    public string? TradingName { get; private set; }
    public string? Slogan { get; private set; }
    public string? NTN { get; private set; }
    public string? CNIC { get; private set; }
    public string? GSTNumber { get; private set; }
    public string? RegistrationNumber { get; private set; }
    public string? Phone { get; private set; }
    public string? Mobile { get; private set; }
    public string? Email { get; private set; }
    public string? Website { get; private set; }
    public string? AddressLine1 { get; private set; }
    public string? AddressLine2 { get; private set; }
    public string? City { get; private set; }
    public string? State { get; private set; }
    public string? PostalCode { get; private set; }
    public string? Country { get; private set; }

    // Branding
    public string? LogoPath { get; private set; }
    public string? LogoContentType { get; private set; }
    public DateTime? LogoUpdatedUtc { get; private set; }

    // Financial
    public string CurrencyCode { get; private set; } = "PKR";
    public string CurrencySymbol { get; private set; } = "₨";
    public int DecimalPlaces { get; private set; } = 2;

    /// <summary>Default sales tax percent (0 disables).</summary>
    public decimal SalesTaxRatePercent { get; private set; } = 18m;
    public ValuationMethod InventoryValuationMethod { get; private set; }

    // Financial years
    public ICollection<FinancialYear> FinancialYears { get; private set; } = new List<FinancialYear>();

    // Numbering
    public string InvoicePrefix { get; private set; } = "INV-";
    public int InvoiceNextNumber { get; private set; } = 1;
    public int InvoiceNumberLength { get; private set; } = 6;
    public string PurchasePrefix { get; private set; } = "PUR-";
    public int PurchaseNextNumber { get; private set; } = 1;
    public string QuotationPrefix { get; private set; } = "QUO-";
    public int QuotationNextNumber { get; private set; } = 1;
    public string PaymentPrefix { get; private set; } = "REC-";
    public int PaymentNextNumber { get; private set; } = 1;
    public string PosTokenPrefix { get; private set; } = "T-";
    public int PosTokenNextNumber { get; private set; } = 1;
    public int PosTokenNumberLength { get; private set; } = 3;
    public DateTime? PosTokenDate { get; private set; }   // for daily reset

    // POS Settings (local)
    public string PosInvoicePrefix { get; private set; } = "POS-";
    public int PosInvoiceNextNumber { get; private set; } = 1;
    public bool IsSetupComplete { get; private set; } = false;

    // Industry chosen in the setup wizard.
    public CompanyIndustry Industry { get; private set; }

    public void SetIndustry(CompanyIndustry industry, string modifiedBy) { Industry = industry; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

    // Per-company application settings (JSON).
    public string? SettingsJson { get; private set; }
    public void SetSettings(string json, string modifiedBy) { SettingsJson = json; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

    // ── Licensing ───────────────────────────────────────────────

    /// Business sign-in code, stored uppercase.
    public string? Code { get; private set; }

    /// The license key linked to this business, or null when none is linked.
    public string? LicenseKey { get; private set; }
    /// <summary>
    /// A blank code throws; otherwise spaces are trimmed before uppercasing, so " ab12 " is stored
    /// as "AB12".
    /// </summary>
    public void SetCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Business code cannot be empty.", nameof(code));
        // Codes are stored uppercase.
        Code = code.Trim().ToUpperInvariant();
        ModifiedOn = DateTime.UtcNow;
    }

    // 'trial' | 'full'
    public string Plan { get; private set; } = "full";
    public void SetPlan(string plan) { Plan = plan; ModifiedOn = DateTime.UtcNow; }

    /// Links a license key (stored uppercase) and clears the trial end date,
    /// since a linked key supersedes the trial.
    public void LinkLicense(string licenseKey)
    {
        // licenseKey must be non-null, as it is trimmed directly. A whitespace-only key becomes an
        // empty string, which TrialOver treats the same as no key.
        LicenseKey = licenseKey.Trim().ToUpperInvariant();
        TrialEndsOn = null;
        ModifiedOn = DateTime.UtcNow;
    }

    // ── Local trial ─────────
    /// The date the trial ends. Null when no trial has been started or a
    /// license has been linked.
    public DateTime? TrialEndsOn { get; private set; }

    /// Starts the trial, ending on the given date.
    public void StartTrial(DateTime endsOn)
    {
        // Only the date part is kept. TrialOver requires today's date to be strictly after it, so
        // a trial ending on the 10th still runs all of the 10th and is over on the 11th.
        TrialEndsOn = endsOn.Date;
        ModifiedOn = DateTime.UtcNow;
    }

    /// True only for a company without a LicenseKey whose trial has already
    /// ended. A company holding any LicenseKey is never "over", regardless of
    /// TrialEndsOn.
    public bool TrialOver(DateTime today) =>
        string.IsNullOrEmpty(LicenseKey) && TrialEndsOn.HasValue && today.Date > TrialEndsOn.Value;

    /// The refusal read when a business whose trial is over is opened.
    public string TrialEndedMessage =>
        $"{Name}'s free trial ended on {TrialEndsOn:dd MMM yyyy}. Add your LORNELOR licence key to keep using it.";

    // ── Account ───────────────────────────────────────

    /// The cloud Account id this Business belongs to, or null until linked.
    public Guid? ClientId { get; private set; }

    public void JoinClient(Guid clientId)
    {
        // Guid.Empty is rejected so a linked company always holds a real account id; joining again
        // overwrites the previous id.
        if (clientId == Guid.Empty) throw new ArgumentException("Account is required.", nameof(clientId));
        ClientId = clientId;
        ModifiedOn = DateTime.UtcNow;
    }

    /// Marks setup as complete and flags the company for sync.
    public void CompleteSetup() { IsSetupComplete = true; ModifiedOn = DateTime.UtcNow; SyncStatus = Enums.SyncStatus.Pending; }

    /// <summary>
    /// Name is required. Passing null for an optional field clears it rather than leaving it
    /// unchanged.
    /// </summary>
    public void UpdateBasicInfo(string name, string? tradingName, string? slogan,
                                string? ntn, string? cnic, string? gstNumber,
                                string? registrationNumber, string modifiedBy)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Company name cannot be empty.", nameof(name));
        Name = name.Trim();
        TradingName = tradingName?.Trim();
        Slogan = slogan?.Trim();
        NTN = ntn?.Trim();
        CNIC = cnic?.Trim();
        GSTNumber = gstNumber?.Trim();
        RegistrationNumber = registrationNumber?.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    /// <summary>
    /// Null clears each field; whitespace-only input is stored as an empty string, not null.
    /// </summary>
    public void UpdateContactInfo(string? phone, string? mobile, string? email,
                                  string? website, string modifiedBy)
    {
        Phone = phone?.Trim();
        Mobile = mobile?.Trim();
        // Email is stored trimmed and lowercased.
        Email = email?.Trim().ToLowerInvariant();
        Website = website?.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    public void UpdateAddress(string? addressLine1, string? addressLine2, string? city,
                              string? state, string? postalCode, string? country, string modifiedBy)
    {
        AddressLine1 = addressLine1?.Trim();
        AddressLine2 = addressLine2?.Trim();
        City = city?.Trim();
        State = state?.Trim();
        PostalCode = postalCode?.Trim();
        Country = country?.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    public void UpdateLogo(string? logoPath, string modifiedBy, string? contentType = null)
    {
        LogoPath = logoPath;
        LogoContentType = contentType;
        // A null path also clears the logo timestamp. The content type is always replaced by what
        // is passed, including null.
        LogoUpdatedUtc = logoPath is null ? null : DateTime.UtcNow;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    public void UpdateFinancialSettings(string currencyCode, string currencySymbol,
                                        int decimalPlaces, decimal? salesTaxRatePercent,
                                        ValuationMethod valuationMethod, string modifiedBy)
    {
        // Both checks run before any assignment, so a rejected call leaves every financial setting
        // untouched.
        if (string.IsNullOrWhiteSpace(currencyCode)) throw new ArgumentException("Currency code cannot be empty.", nameof(currencyCode));
        if (decimalPlaces < 0 || decimalPlaces > 4) throw new ArgumentOutOfRangeException(nameof(decimalPlaces), "Decimal places must be between 0 and 4.");
        CurrencyCode = currencyCode.ToUpperInvariant().Trim();
        // currencySymbol must be non-null, as it is trimmed directly.
        CurrencySymbol = currencySymbol.Trim();
        DecimalPlaces = decimalPlaces;
        // A null rate keeps the current rate; out-of-range values are clamped, e.g. 150 becomes
        // 100 and -5 becomes 0.
        if (salesTaxRatePercent.HasValue)
            SalesTaxRatePercent = Math.Clamp(salesTaxRatePercent.Value, 0m, 100m);
        InventoryValuationMethod = valuationMethod;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    /// Sets the invoice prefix/digit-length and the purchase/quotation/receipt
    /// prefixes in one go.
    public void UpdateNumbering(string invoicePrefix, int invoiceNumberLength,
                                string purchasePrefix, string quotationPrefix,
                                string paymentPrefix, string modifiedBy)
    {
        // A null prefix falls back to its default, but a blank one is kept as an empty prefix.
        InvoicePrefix = invoicePrefix?.Trim() ?? "INV-";
        // Values outside 4–10 are clamped, e.g. 2 becomes 4. This width also pads POS invoice
        // numbers.
        InvoiceNumberLength = Math.Clamp(invoiceNumberLength, 4, 10);
        PurchasePrefix = purchasePrefix?.Trim() ?? "PUR-";
        QuotationPrefix = quotationPrefix?.Trim() ?? "QUO-";
        PaymentPrefix = paymentPrefix?.Trim() ?? "REC-";
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    /// Builds the next invoice number (e.g. "INV-000023") and advances the counter.
    /// <paramref name="suffix"/> is an optional marker appended after the number.
    public string GetNextInvoiceNumber(string? suffix = null)
    {
        // PadLeft never truncates: at width 6, counter 23 gives "000023" but 1234567 stays
        // "1234567".
        var number = InvoiceNextNumber.ToString().PadLeft(InvoiceNumberLength, '0');
        InvoiceNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        // The suffix is appended with no separator, e.g. "INV-000023" plus "B" gives
        // "INV-000023B"; a null suffix adds nothing.
        return InvoicePrefix + number + suffix?.Trim();
    }

    /// Sets the inventory stock-valuation method.
    public void SetValuationMethod(ValuationMethod method, string modifiedBy)
    {
        InventoryValuationMethod = method;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }

    /// Sets the next invoice/purchase numbers.
    public void SetNextNumbers(int invoiceNext, int purchaseNext, string modifiedBy)
    {
        // Values below 1 become 1. Quotation, receipt and POS counters are left as they are.
        InvoiceNextNumber = Math.Max(1, invoiceNext);
        PurchaseNextNumber = Math.Max(1, purchaseNext);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = Enums.SyncStatus.Pending;
    }
    /// Gets the next POS invoice number (e.g. "POS-000023") and advances the counter.
    public string GetNextPosInvoiceNumber()
    {
        // Width comes from InvoiceNumberLength, not from a POS-specific setting.
        var number = PosInvoiceNextNumber.ToString().PadLeft(InvoiceNumberLength, '0');
        PosInvoiceNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        return PosInvoicePrefix + number;
    }

    /// Builds the next purchase number (e.g. "PUR-000023"), at the chosen digit width.
    public string GetNextPurchaseNumber(int digits = 6, string? suffix = null)
    {
        // Width is chosen per call and clamped to 1–9, separate from InvoiceNumberLength.
        var number = PurchaseNextNumber.ToString().PadLeft(Math.Clamp(digits, 1, 9), '0');
        PurchaseNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        return PurchasePrefix + number + suffix?.Trim();
    }

    /// <summary>Builds the next quotation number (e.g. "QUO-000023") and advances counter.</summary>
    public string GetNextQuotationNumber()
    {
        // Quotation and receipt numbers always use a width of 6.
        var number = QuotationNextNumber.ToString().PadLeft(6, '0');
        QuotationNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        return QuotationPrefix + number;
    }

    /// <summary>Builds the next receipt number (e.g. "REC-000023") and advances counter.</summary>
    public string GetNextPaymentNumber()
    {
        var number = PaymentNextNumber.ToString().PadLeft(6, '0');
        PaymentNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        return PaymentPrefix + number;
    }

    /// <summary>Builds the next remittance number (e.g. "REM-000023"). Shares the receipt counter.</summary>
    public string GetNextRemittanceNumber()
    {
        // A number issued as REM- is never also issued as REC-, and vice versa.
        var number = PaymentNextNumber.ToString().PadLeft(6, '0');
        PaymentNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        return "REM-" + number;
    }

    /// <summary>Builds the next POS token number (e.g. "T-001"), resetting the sequence to 1 when the local calendar date rolls over.</summary>
    public string GetNextPosTokenNumber(DateTime localDate)
    {
        // This also runs on the first call, while PosTokenDate is null. The day boundary follows
        // the date the caller passes: after T-042 on the 5th, the first call for the 6th returns
        // T-001.
        if (PosTokenDate?.Date != localDate.Date) { PosTokenNextNumber = 1; PosTokenDate = localDate.Date; }
        var number = PosTokenNextNumber.ToString().PadLeft(PosTokenNumberLength, '0');
        PosTokenNextNumber++;
        ModifiedOn = DateTime.UtcNow;
        return PosTokenPrefix + number;
    }
}
