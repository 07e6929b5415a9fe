using System.Text.RegularExpressions;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// What an invoice carries that we decide — the template, the colour,
/// the bank account, and which small parts of it to leave out.
/// </summary>
public sealed record InvoiceDesignDto(
    InvoiceTemplate Template = InvoiceTemplate.Classic,
    string AccentColor = "#C2703D",
    string? BankName = null,
    string? AccountTitle = null,
    string? Iban = null,
    string? Terms = null,
    /// <summary>The small parts left off the printed invoice, comma separated.</summary>
    string? Hidden = null,
    string? AccountNumber = null,
    /// <summary>A mobile wallet, an IBFT id — anything else the customer can pay on.</summary>
    string? OtherPayment = null,
    /// <summary>A remark every new invoice starts with.</summary>
    string? DefaultNote = null,
    /// <summary>Drawn or uploaded, above the seal and the name beneath it.</summary>
    string? Signature = null,
    IReadOnlyList<VoucherSigner>? SalesSigners = null,
    IReadOnlyList<VoucherSigner>? PurchaseSigners = null,
    string? SalesFooter = null,
    string? PurchaseFooter = null,
    string? CompanyAddress = null,
    string? CompanyPhone = null,
    string? CompanyEmail = null,
    string? CompanyWebsite = null)
{
    public const int MaxSignatureLength = 400_000;

    /// <summary>The stamped company keys, in the order the designer lists them.</summary>
    public static IReadOnlyList<(string Key, string Label)> CompanyDetails { get; } = new[]
    {
        ("company-address",  "Address"),
        ("company-phone",    "Phone or mobile"),
        ("company-email",    "Email"),
        ("company-website",  "Website"),
    };

    /// <summary>The designer's value for one key, if it sets one.</summary>
    public string? CompanyDetailText(string key) => key switch
    {
        "company-address" => CompanyAddress,
        "company-phone"   => CompanyPhone,
        "company-email"   => CompanyEmail,
        "company-website" => CompanyWebsite,
        _ => null,
    };

    /// <summary>
    /// What is printed for one stamped company detail — the designer's
    /// text when it sets one, otherwise what the company profile holds.
    /// <c>null</c> when the detail is switched off or there is nothing to
    /// print.
    /// </summary>
    public string? CompanyDetail(string key, string? fromProfile)
    {
        // The switch is checked first, so a switched-off detail prints nothing even when the
        // designer or the profile holds text for it.
        if (!Shows(key)) return null;
        // The designer's text wins whenever it is not null. A value of only spaces therefore still
        // blocks the profile's value, and Trim below turns the detail into null.
        var text = CompanyDetailText(key) ?? fromProfile;
        // Blank text counts as nothing to print, so callers get either null or trimmed, non-empty
        // text.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// The company a printed invoice carries, after the designer's word
    /// on its contact details. What the company profile holds only fills
    /// a detail the designer has left unset.
    /// </summary>
    public InvoiceCompanyDocumentDto CompanyOnInvoice(InvoiceCompanyDocumentDto company) => company with
    {
        AddressText = CompanyDetail("company-address", company.AddressText)
                      ?? string.Empty,
        Phone = CompanyDetail("company-phone", company.Phone),
        Email = CompanyDetail("company-email", company.Email),
        Website = CompanyDetail("company-website", company.Website),
    };

    /// <summary>The thank-you line printed after the table, for that document type.</summary>
    public string FooterFor(bool sale) => DocumentSigners.Footer(sale ? SalesFooter : PurchaseFooter);

    /// <summary>The signers for one document type; the defaults until the designer saves a list of their own.</summary>
    public IReadOnlyList<VoucherSigner> SignersFor(bool sale) =>
        (sale ? SalesSigners : PurchaseSigners) ?? DocumentSigners.Default;

    /// <summary>The drawn/uploaded signature, PNG bytes, if one is set.</summary>
    public byte[]? SignatureBytes
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Signature)) return null;
            // A stored value that is not valid base64 is dropped from the page instead of failing
            // the whole invoice. The string is decoded again, into a new array, on every read.
            try { return Convert.FromBase64String(Signature); }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>
    /// The hidden parts, however they are written. New saves write a
    /// <c>+part</c> for an off-by-default part (item-code, customer-code,
    /// logo-right) they want on instead; a bare key here still reads as
    /// switched off, as it always did.
    /// </summary>
    public IReadOnlySet<string> HiddenParts =>
        (Hidden ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet();

    /// <summary>
    /// Parts in OffUntilChosen show only when written as "+part", and every other part shows unless
    /// its bare key is listed. For example, Hidden = "status, +logo-right" hides status, shows
    /// logo-right, and keeps item-code off. A bare "item-code" changes nothing, because that part
    /// was already off.
    /// </summary>
    public bool Shows(string part) => InvoiceDesignDto.OffUntilChosen.Contains(part)
        ? HiddenParts.Contains($"+{part}")
        : !HiddenParts.Contains(part);

    /// <summary>
    /// The text a designer ticks down makes. A part that does not show by
    /// default is stored as <c>+part</c> when it is ticked, so an old
    /// install that predates it keeps the default it had.
    /// </summary>
    public static string? HiddenText(IEnumerable<(string Key, bool Show)> parts) =>
        string.Join(",", parts.Select(p => InvoiceDesignDto.OffUntilChosen.Contains(p.Key)
            ? (p.Show ? $"+{p.Key}" : null)
            : (p.Show ? null : p.Key))
            .Where(k => k != null));

    /// <summary>
    /// Any one field that is not blank is enough to print the payment block. Fields holding only
    /// spaces do not count.
    /// </summary>
    public bool HasPaymentDetails =>
        !string.IsNullOrWhiteSpace(BankName) || !string.IsNullOrWhiteSpace(AccountTitle)
        || !string.IsNullOrWhiteSpace(Iban) || !string.IsNullOrWhiteSpace(AccountNumber)
        || !string.IsNullOrWhiteSpace(OtherPayment);

    /// <summary>
    /// Every parameter default applies here: Classic, the clay accent and nothing in Hidden. So
    /// only the OffUntilChosen parts are off, and every other part shows.
    /// </summary>
    public static InvoiceDesignDto Default { get; } = new();

    /// <summary>
    /// The little parts this designer decides on. Switched off here
    /// means left off the page.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> Parts { get; } = new[]
    {
        ("term",          "Payment term (Cash / Credit)"),
        ("due-date",      "Payment due date"),
        ("status",        "Status (Confirmed, Paid …)"),
        ("order",         "Customer's order number"),
        ("dispatch",      "D.C. number, builty and transport"),
        ("atl-sales",     "Buyer's ATL status: sales tax"),
        ("atl-income",    "Buyer's ATL status: income tax"),
        ("customer-code", "Customer or supplier code"),
        ("salesperson",   "Salesperson"),
        ("hs-code",       "HS code under each item"),
        ("item-code",     "Item code under each item"),
        ("type-summary",  "Summary by type of sale"),
        ("amount-words",  "Amount in words"),
        ("logo-right",    "Our logo on the right, with our name (FBR's mark on the left)"),
    };

    /// <summary>
    /// Parts that do not show unless a designer ticks them on.
    /// </summary>
    public static IReadOnlySet<string> OffUntilChosen { get; } = new HashSet<string>
    {
        "item-code", "customer-code", "logo-right",
    };
}

/// <summary>
/// The record's AccentColor default repeats the same literal, so the two must be changed together.
/// </summary>
public static class InvoiceDesignDefaults
{
    /// <summary>LORNELOR clay — the mark's own colour.</summary>
    public const string AccentColor = "#C2703D";

    /// <summary>
    /// Only the six-digit #RRGGBB form matches. Three-digit shorthand, alpha and colour names are
    /// all rejected.
    /// </summary>
    private static readonly Regex Hex = new(@"^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// The match runs on the trimmed text, so " #1e3a8a " passes even though the value passed in
    /// still carries its spaces.
    /// </summary>
    public static bool IsValidColor(string? value) => value is not null && Hex.IsMatch(value.Trim());

    /// <summary>Quick picks for the editor's colour swatch; the box still takes any #RRGGBB.</summary>
    public static IReadOnlyList<(string Hex, string Label)> AccentChoices { get; } = new[]
    {
        ("#C2703D", "LORNELOR clay"),
        ("#1E3A8A", "Navy"),
        ("#0F766E", "Teal"),
        ("#7C2D12", "Maroon"),
        ("#15803D", "Green"),
        ("#111827", "Black"),
    };
}

public record GetInvoiceDesignQuery : IRequest<Result<InvoiceDesignDto>>;

public record UpdateInvoiceDesignCommand(InvoiceDesignDto Design) : IRequest<Result>;
