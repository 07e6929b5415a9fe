namespace Lornelor.Application.Features.Company;

using System.Text.Json;

using Application.Common.Interfaces;
using Application.Features.Accounting;
using Application.Features.Attendance;
using Application.Features.Distribution;
using Application.Features.Fbr;
using Application.Features.Messages;
using Application.Features.Payroll;
using Application.Features.Pos;
using Application.Features.Sales;
using Application.Features.Verification;
using Application.Features.Vouchers;
using Domain.Entities;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// The preferences a company keeps for itself: how invoices are drafted, which currencies
/// it trades in, how it numbers its vouchers, which month it treats as closed. All of it lives
/// in one JSON column on the <c>companies</c> row. Everything here is optional - it reads as
/// the defaults, so a company that never opens Settings still gets useful books.
/// </summary>
public sealed record CompanyOptions
{
    /// <summary>Whether an issue may take an item's stock below zero. Off by default.</summary>
    public bool AllowNegativeStock { get; init; }

    /// <summary>Whether a voucher may take a cash account below zero.</summary>
    public bool AllowNegativeCash { get; init; }

    /// <summary>Whether a voucher may take a bank account below zero.</summary>
    public bool AllowNegativeBank { get; init; }

    /// <summary>How many places money is written out with. Defaults to 2.</summary>
    public int DecimalPlaces { get; init; } = 2;

    /// <summary>The defaults of the invoice form.</summary>
    public InvoiceOptions Invoice { get; init; } = new();

    /// <summary>
    /// This prefix applies only when the key is absent from the saved JSON. A saved Receipt object
    /// replaces this instance whole, so a missing Prefix inside it takes the VoucherOptions
    /// default, not "RV". The same holds for the other prefixed kinds.
    /// </summary>
    public VoucherOptions Receipt { get; init; } = new() { Prefix = "RV" };

    public VoucherOptions Payment { get; init; } = new() { Prefix = "PV" };

    public VoucherOptions Journal { get; init; } = new() { Prefix = "JV" };

    public VoucherOptions DebitNote { get; init; } = new() { Prefix = "DN" };

    public VoucherOptions CreditNote { get; init; } = new() { Prefix = "CN" };

    public VoucherOptions Transfer { get; init; } = new() { Prefix = "TV" };

    public VoucherOptions ExpenseClaim { get; init; } = new() { Prefix = "EC" };

    /// <summary>
    /// Null and an empty list both mean no petty cash floats.
    /// </summary>
    public List<PettyCashFloat>? PettyCash { get; init; }

    public VoucherOptions Quotation { get; init; } = new() { Prefix = "QT" };

    public VoucherOptions SalesOrder { get; init; } = new() { Prefix = "SO" };

    public VoucherOptions PurchaseOrder { get; init; } = new() { Prefix = "PO" };

    public VoucherOptions PurchaseRequisition { get; init; } = new() { Prefix = "REQ" };

    public VoucherOptions SupplierQuotation { get; init; } = new() { Prefix = "SQ" };

    /// <summary>
    /// These kinds have no default instance and For never returns them, so callers must handle
    /// null.
    /// </summary>
    public VoucherOptions? CustomerCreditNotePage { get; init; }

    public VoucherOptions? SupplierDebitNotePage { get; init; }

    /// <summary>The numbering scheme for an ordinary tax invoice.</summary>
    public DocumentNumberingOptions InvoiceNumbering { get; init; } = new();

    /// <summary>What a new bill is opened with.</summary>
    public PurchaseOptions Purchase { get; init; } = new();

    /// <summary>Where the closing runs, and what the books are frozen against afterwards.</summary>
    public Accounting.MonthClosingOptions MonthClosing { get; init; } = new();

    public ImportOptions Import { get; init; } = new();

    public LockOptions Locks { get; init; } = new();

    /// <summary>The rules that decide who authorises a voucher, in the order they run.</summary>
    public List<VoucherApprovalRule>? VoucherApprovalRules { get; init; }

    /// <summary>The foreign currencies a company trades in, each with its rate.</summary>
    public List<CurrencyRate>? Currencies { get; init; }

    /// <summary>A numbering series per branch, keyed by branch code.</summary>
    public Dictionary<string, BranchSeries>? BranchSeries { get; init; }

    /// <summary>What each key does. Absent, the shortcuts are <see cref="DefaultShortcuts"/>.</summary>
    public Dictionary<string, string>? Shortcuts { get; init; }

    /// <summary>
    /// Accounts the company has taken off its chart template, by <c>accounts.code</c>.
    /// Absent or empty is no removals.
    /// </summary>
    public List<string>? RemovedStandardAccounts { get; init; }

    public PayrollOptions Payroll { get; init; } = new();

    public SalesCommissionOptions SalesCommission { get; init; } = new();

    public FedPostings FedPostings { get; init; } = new();

    public List<ChequeLayout>? ChequeLayouts { get; init; }

    public AttendanceOptions Attendance { get; init; } = new();

    public AdvanceTaxRates AdvanceTaxRates { get; init; } = new();

    public WithholdingTaxOptions WithholdingTax { get; init; } = new();

    /// <summary>The page a voucher prints as when its kind has no page of its own.</summary>
    public VoucherPrintOptions VoucherPrint { get; init; } = new();

    public Verification.VerificationOptions Verification { get; init; } = new();

    public StatementOptions Statements { get; init; } = new();

    public Messages.AutoMessageOptions Messages { get; init; } = new();

    public Distribution.DistributionOptions Distribution { get; init; } = new();

    /// <summary>The signatory's name and designation a certificate is signed off with.</summary>
    public string? CertificateSignedBy { get; init; }

    public string? CertificateDesignation { get; init; }

    public SalesTaxProfile? SalesTax { get; init; }

    /// <summary>The shortcuts in force: the company's own, or the defaults when it has none.</summary>
    public IReadOnlyDictionary<string, string> ShortcutMap() => Shortcuts ?? DefaultShortcuts;

    /// <summary>What a company chose to turn on - flows the accountant can switch off from Settings.</summary>
    public FeatureOptions Features { get; init; } = new();

    public Pos.PosOptions Till { get; init; } = new();

    /// <summary>Which page a voucher kind prints as. A kind that never named a page uses the company default.</summary>
    public VoucherPrintOptions PrintFor(Domain.Enums.VoucherKind kind)
        => For(kind).Print ?? VoucherPrint;

    /// <summary>The options of a voucher kind; a kind without its own uses the journal's.</summary>
    public VoucherOptions For(Domain.Enums.VoucherKind kind) => kind switch
    {
        Domain.Enums.VoucherKind.Receipt => Receipt,
        Domain.Enums.VoucherKind.Payment => Payment,
        Domain.Enums.VoucherKind.DebitNote => DebitNote,
        Domain.Enums.VoucherKind.CreditNote => CreditNote,
        Domain.Enums.VoucherKind.Transfer => Transfer,
        Domain.Enums.VoucherKind.ExpenseClaim => ExpenseClaim,
        _ => Journal
    };

    /// <summary>
    /// Lookups here ignore case. A company's own Shortcuts map comes from JSON with the default
    /// comparer and is case-sensitive, so the two maps do not match keys the same way.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DefaultShortcuts { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["payment-voucher"] = "F5",
            ["receipt-voucher"] = "F6",
            ["journal-voucher"] = "F7",
            ["create-invoice-full"] = "F8",
            ["purchases"] = "F9",
            ["chart-of-accounts"] = "Alt+A",
            ["account-register"] = "Alt+L",
            ["search"] = "Ctrl+Shift+F",
            ["report:balance-sheet"] = "Alt+B",
            ["report:profit-and-loss"] = "Alt+P",
            ["report:trial-balance"] = "Alt+T",
            ["report:cash-flow"] = "Alt+C",
            ["report:day-book"] = "Alt+D",
        };

    /// <summary>
    /// Default serializer settings: names are matched case-sensitively as declared and unknown keys
    /// are skipped, so renaming a property makes every saved value under the old name read back as
    /// its default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static CompanyOptions Parse(string? json)
    {
        // Blank or whitespace-only JSON reads as the defaults, upgraded.
        if (string.IsNullOrWhiteSpace(json)) return Upgrade(new());
        try
        {
            // A stored JSON literal null deserializes to null and reads as the defaults.
            var parsed = JsonSerializer.Deserialize<CompanyOptions>(json, Json) ?? new();
            // Upgrade runs before the tax rule so that the rule sees the flags as upgraded, not as
            // they were saved.
            return NoTaxRules(Upgrade(parsed));
        }
        catch (JsonException)
        {
            // An accountant with a broken settings blob still gets their defaults to fix.
            return Upgrade(new());
        }
    }

    /// <summary>
    /// The Taxes flag's rule, applied where the settings are read rather than by whatever wrote them:
    /// off means no screen anywhere asks about tax, whichever option was last saved.
    /// </summary>
    public static CompanyOptions NoTaxRules(CompanyOptions o) => o.Features.Taxes
        ? o
        : o with
        {
            Features = o.Features.WithoutTaxParts(),
            Invoice = o.Invoice with { ChargeTaxes = false },
            Purchase = o.Purchase with { ShowTax = false },
            Payroll = o.Payroll with { UseIncomeTax = false },
            WithholdingTax = o.WithholdingTax with { AskOnPayments = false },
        };

    /// <summary>
    /// Only a version below 2 is upgraded. The returned copy is new and the stored JSON is
    /// unchanged until something saves it.
    /// </summary>
    private static CompanyOptions Upgrade(CompanyOptions o)
        // A company saved under an older feature version reads its flags upgraded, without
        // anything being written back.
        => o.Features.Version < 2 ? o with { Features = o.Features.Upgraded() } : o;

    /// <summary>
    /// Writes the instance as it stands. One read through Parse carries the upgraded flags and the
    /// cleared tax options, so saving it stores them.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// No tracking, since only the JSON column is read. An unknown company id yields no row, so it
    /// reads as the defaults, the same as a company with no settings.
    /// </summary>
    public static async Task<CompanyOptions> LoadAsync(
        IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken)
        => Parse(await context.Companies.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => c.SettingsJson).FirstOrDefaultAsync(cancellationToken));

    /// <summary>
    /// The currency the books are kept in; <see cref="Currencies"/> lists the foreign ones.
    /// </summary>
    public const string BaseCurrency = "PKR";

    /// <summary>
    /// Puts these options on the company's row. Nothing is written until the caller saves, so the
    /// options go in the same save as the rest of its work. An unknown company changes nothing.
    /// </summary>
    public static async Task SaveAsync(
        IApplicationDbContext context, Guid companyId, CompanyOptions options, string modifiedBy,
        CancellationToken cancellationToken)
    {
        var company = await context.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        company?.SetSettings(options.ToJson(), modifiedBy);
    }
}
