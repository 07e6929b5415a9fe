namespace Lornelor.Application.Features.Company;

using Lornelor.Domain.Entities;

/// <summary>
/// Import-invoice workflow options (COA "Import Invoice Options" tab).
/// </summary>
public sealed record ImportOptions
{
    /// <summary>
    /// ImporterType holds one of these two strings and starts as Commercial. It is a plain string,
    /// so a value outside this pair is not rejected here.
    /// </summary>
    public const string Commercial = "Commercial importer";
    public const string Manufacturer = "Manufacturer";

    /// <summary>"Commercial importer" / "Manufacturer" — which levy-rate column applies.</summary>
    public string ImporterType { get; init; } = Commercial;

    /// <summary>Editable, reorderable import-levy list.</summary>
    public List<ImportLevyType>? Levies { get; init; }

    /// <summary>The levies to display/compute — falls back to the standard set when empty.</summary>
    public IReadOnlyList<ImportLevyType> LevyList() =>
        Levies is { Count: > 0 } l ? l : ImportLevyTypeCatalog.StandardLevies;

    /// <summary>The standard statutory levies.</summary>
    public static IReadOnlyList<ImportLevyType> StandardLevies => ImportLevyTypeCatalog.StandardLevies;
}

/// <summary>
/// Purchase-invoice workflow options (COA "Purchase Invoice Options" tab).
/// </summary>
public sealed record PurchaseOptions
{
    public string Suffix { get; init; } = string.Empty;

    /// <summary>Numeric width when auto-numbering (default 6).</summary>
    public int Digits { get; init; } = 6;

    /// <summary>Auto Voucher Numbering (default Yes).</summary>
    public bool AutoNumber { get; init; } = true;

    // Header / entry-screen toggles — all default to Yes (enabled).
    public bool ShowWarehouse { get; init; } = true;
    /// <summary>
    /// These flags are init-only with a default of true, so a record built without setting one
    /// shows that field.
    /// </summary>
    public bool ShowSupplierBillNumber { get; init; } = true;
    public bool ShowSupplierFbrInvoiceNumber { get; init; } = true;
    public bool ShowDueDate { get; init; } = true;
    public bool ShowTax { get; init; } = true;
    public bool ShowNotes { get; init; } = true;

    public bool AllowAttachments { get; init; } = true;
    /// <summary>
    /// This is the only toggle in the record that defaults to No, so attachments can be allowed on
    /// entry without being printed unless this is turned on.
    /// </summary>
    public bool PrintAttachments { get; init; }

    public bool ShowQty2 { get; init; } = true;
    public bool ShowUom { get; init; } = true;
    public bool ShowMrp { get; init; } = true;
    public bool ShowLineDescription { get; init; } = true;
    public bool ShowHsCode { get; init; } = true;

    public bool ShowSaleType { get; init; } = true;
    public bool ShowSro { get; init; } = true;
    public bool ShowScheme { get; init; } = true;
    public bool ShowCashDiscount { get; init; } = true;
    public bool ShowFurtherTax { get; init; } = true;
    public bool ShowAdvanceTax { get; init; } = true;

    public bool ShowDispatch { get; init; } = true;
    public bool ShowPassDate { get; init; } = true;

    /// <summary>Auto Charge Sales Tax to GL (default Yes).</summary>
    public bool AutoSalesTax { get; init; } = true;

    /// <summary>Ordered "Print Sign On" list. Null ⇒ fall back to the shared signer list.</summary>
    public List<VoucherSigner>? Signers { get; init; }

    /// <summary>Footer note printed on purchase prints.</summary>
    public string? FooterNote { get; init; }
}
