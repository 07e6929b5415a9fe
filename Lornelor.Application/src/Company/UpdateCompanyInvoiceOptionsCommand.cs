using FluentValidation;
using MediatR;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// With no stored value, every flag from ChargeTaxes to ScenarioFollowsBuyer prints, and the last
/// four flags stay off. FooterNote goes through DocumentSigners.Footer. Null gives DefaultFooter,
/// while an empty or blank note prints no footer. Any other note is trimmed, so "  Thanks " prints
/// "Thanks".
/// </summary>
public sealed record InvoiceOptions
{
    public bool ChargeTaxes { get; init; } = true;
    public bool ShowSaleType { get; init; } = true;
    public bool ShowMrp { get; init; } = true;
    public bool ShowQty2 { get; init; } = true;
    public bool ShowScheme { get; init; } = true;
    public bool ShowWarehouse { get; init; } = true;
    public bool ShowCashDiscount { get; init; } = true;
    public bool ShowFurtherTax { get; init; } = true;
    public bool ShowFed { get; init; } = true;
    public bool ShowAdvanceTax { get; init; } = true;
    public bool ShowDispatch { get; init; } = true;
    public bool ShowPassDate { get; init; } = true;
    public bool ShowRecurring { get; init; } = true;
    public bool ScenarioFollowsBuyer { get; init; } = true;
    /// <summary>
    /// Unlike the display flags above it, this starts off, so a new company's invoices leave the
    /// delivery challan out until it is turned on.
    /// </summary>
    public bool ShowDeliveryChallan { get; init; } = false;
    /// <summary>
    /// Rounds the printed Grand Total to the nearest rupee (invoices only).
    /// Payment amount and the roundoff amount itself are unaffected.
    /// </summary>
    public bool RoundTotalToRupee { get; init; } = false;
    /// <summary>
    /// Allows uploading a file with any voucher. Off by default.
    /// </summary>
    public bool AllowAttachments { get; init; } = false;
    /// <summary>With AllowAttachments on: whether attached images also print.</summary>
    public bool PrintAttachments { get; init; } = false;
    /// <summary>The print designer's signer strip. Null uses the defaults.</summary>
    public List<VoucherSigner>? Signers { get; init; }
    /// <summary>The company's own footer note.</summary>
    public string? FooterNote { get; init; }
}

/// <summary>
/// Footer and signer defaults for printed documents.
/// </summary>
public static class DocumentSigners
{
    /// <summary>The signer-title token that prints the business name.</summary>
    public const string Business = "{business}";

    /// <summary>Default footer for invoices.</summary>
    public const string DefaultFooter = "This is a computer-generated invoice.";

    /// <summary>The footer text: the company's own note, else DefaultFooter.</summary>
    public static string? Footer(string? note) =>
        note is null ? DefaultFooter : (string.IsNullOrWhiteSpace(note) ? null : note.Trim());

    /// <summary>Used when a signer has no titles of its own.</summary>
    public static IReadOnlyList<VoucherSigner> Default { get; } = [
        new() { Title = "Checked by" },
        new() { Title = "For " + Business }
    ];
}

/// <summary>
/// A record, so two signers with the same fields compare equal. A Title containing "{business}"
/// prints the business name in its place, as in the "For {business}" default.
/// </summary>
public sealed record VoucherSigner
{
    /// <summary>The label signers draw under. Nothing is printed above it.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Hand-signers leave these blank and their pen fills the space above the
    /// title. The fields are kept for stamps.
    /// </summary>
    public string? Name { get; init; }
    public string? Designation { get; init; }

    /// <summary>
    /// "Prepared by" follows whoever raised the voucher; on a journal that
    /// is always the admin. A fixed title leaves this off.
    /// </summary>
    public bool UsePreparer { get; init; }

    /// <summary>Whether this prints on journal vouchers (Received by doesn't).</summary>
    public bool OnJournal { get; init; } = true;
}

/// <summary>
/// What a voucher's printed page shows. Separate from InvoiceOptions and
/// keyed by document type: an invoice turns fields on (they're optional data,
/// off by default), while a payment prints its header block and signature
/// strip as fixed parts of the document, so those flags default on and turn
/// off.
/// </summary>
public sealed record VoucherPrintOptions
{
    /// <summary>
    /// These flags all default on, so a payment prints its full header, party block and strip until
    /// a flag is cleared. Here a null FooterNote prints nothing, while InvoiceOptions falls back to
    /// DefaultFooter.
    /// </summary>
    public bool ShowLogo { get; init; } = true;

    /// <summary>The company's address line under its name.</summary>
    public bool ShowCompanyAddress { get; init; } = true;

    /// <summary>Phone, cell, fax and email on one line.</summary>
    public bool ShowCompanyContact { get; init; } = true;

    /// <summary>NTN / GST / STRN numbers.</summary>
    public bool ShowCompanyTaxNumbers { get; init; } = true;

    /// <summary>Account number plus address and contact numbers.</summary>
    public bool ShowPartyDetails { get; init; } = true;

    /// <summary>The receivable/payable balance after the voucher posts.</summary>
    public bool ShowPartyBalance { get; init; } = true;
    /// <summary>
    /// The rest of these default on for the same reason: they are fixed parts of a voucher's page,
    /// not optional data.
    /// </summary>
    public bool ShowLineNarration { get; init; } = true;
    public bool ShowAmountInWords { get; init; } = true;
    public bool ShowNarration { get; init; } = true;
    public bool ShowAllocations { get; init; } = true;
    public bool ShowPrintedOn { get; init; } = true;

    /// <summary>Hex colour for the document title and header rule.</summary>
    public string Accent { get; init; } = "#1F3A5F";

    /// <summary>Null hides it.</summary>
    public string? FooterNote { get; init; }

    /// <summary>The signer strip's labels; null prints the defaults. Stored as entered -- "{business}" is the business name.</summary>
    public List<VoucherSigner>? Signers { get; init; }

    /// <summary>Not persisted, so not shown when editing either.</summary>
    public IReadOnlyList<VoucherSigner> SignersOrDefault => Signers ?? DefaultSigners;
    /// <summary>Printed when Signers is null.</summary>
    public static IReadOnlyList<VoucherSigner> DefaultSigners { get; } = [
        new() { Title = "Prepared by", UsePreparer = true },
        new() { Title = "Checked by" },
        new() { Title = "Approved by" },
        new() { Title = "Received by", OnJournal = false }
    ];
}
