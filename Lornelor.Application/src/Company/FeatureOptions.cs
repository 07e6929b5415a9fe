using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Company;

/// <summary>How a check behaves when it is met: not done at all, warn and ask, or hard stop.</summary>
public enum CheckLevel
{
    /// <summary>The check is switched off; the company doesn't do this.</summary>
    Off,
    /// <summary>Warn the user and let them confirm and carry on.</summary>
    Warn,
    /// <summary>Stop the save until the condition is resolved.</summary>
    Block,
    /// <summary>Other names the checks use for the same levels.</summary>
    None = Off,
    Stop = Block,
}

/// <summary>
/// Which optional features a company runs. Everything defaults ON — turning one off only
/// removes it from the screens, it never deletes data a feature already recorded.
/// Part of the company's data file (travels with backups, not hardware-bound).
/// </summary>
public sealed partial record FeatureOptions
{
    /// <summary>Company charges tax at all. When off, the whole tax layer stays silent — right
    /// while under the threshold or between periods. A switch, not a delete: returns and items
    /// that already have tax keep it.</summary>
    public bool Taxes { get; init; } = true;

    /// <summary>The date that switch last flipped on; null if taxes never switched on again.</summary>
    public DateTime? TaxesChangedOn { get; init; }

    /// <summary>Tax applied on a given date — today's setting for where the company charges tax,
    /// but the setting in force when the books were written for earlier dates.</summary>
    public bool ChargesTaxesOn(DateTime date)
    {
        // Only the day parts are compared, so the time of day on either value never matters: a
        // date on the change day counts as after the switch, even at an earlier hour than the
        // stored time. With no TaxesChangedOn, this test is skipped. Only one flip is recorded, so
        // any date before it takes the opposite of today's setting. For example, with Taxes = true
        // and TaxesChangedOn set to day D, day D−1 gives false while day D and every later day
        // give true. A second flip replaces the stored day, so the earlier period then also reads
        // as the opposite of today.
        if (TaxesChangedOn is { } changed && date.Date < changed.Date)
            return !Taxes; // before the switch: the opposite of today's setting
        // This covers the change day itself, any day after it, and every date at all when
        // TaxesChangedOn is null. A company that never flipped the switch therefore gets today's
        // Taxes value for past dates too.
        return Taxes;
    }

    /// <summary>Part of a bill that only ever existed for a tax-charging company: panel, card,
    /// row, print block, and report columns. Removing it drops only that part — no bill, rows
    /// or money are touched, so amounts still reconcile. Tax itself stays off unless the switch
    /// is on ("when the company charges taxes, show tax forms").</summary>
    public FeatureOptions WithoutTaxParts() => Taxes ? this
        : HadTaxesEarlier ? this with { FbrIntegration = false, FbrPurchaseImport = false }
        : this with
        {
            FbrIntegration = false, SalesTaxReturn = false, TaxCertificates = false,
            WhtCertificates = false, FedAnnex = false, FbrPurchaseImport = false,
        };

    /// <summary>
    /// No summary is given here. This defaults to true like the other switches. WithoutTaxParts
    /// clears it whenever Taxes is off, including in the HadTaxesEarlier branch, which keeps
    /// SalesTaxReturn, TaxCertificates, WhtCertificates and FedAnnex as they are. Only this and
    /// FbrPurchaseImport are cleared in every tax-off case. WithoutTaxParts returns a new record
    /// through "with", so the stored options keep this value; only the returned copy has it off.
    /// </summary>
    public bool FbrIntegration { get; init; } = true;

    /// <summary>
    /// Optional billing components: when a company uses them (fuel, labour…) the
    /// sales bill grows part columns and a charges box. Off = the bill stays what
    /// it is; anything already entered still shows.
    /// </summary>
    public bool PartBilling { get; init; } = true;

    /// <summary>
    /// Show charges the driver resets as "unbilled" right where you re-select them:
    /// a dashed, amber-bordered "X pending from…" box under To in the box picker,
    /// each charge row dashed with an "unbilled" pill, so the repricing is visible
    /// before you pick the bill. Off = resets show nothing.
    /// </summary>
    public bool PendingCharges { get; init; } = true;

    /// <summary>
    /// Bulk account edit: check several accounts and set one account field on all of
    /// them, with the old and new values per account saved together as one edit.
    /// Off = that screen's action stays hidden (nothing else changes).
    /// </summary>
    public bool BulkAccountChange { get; init; } = true;

    /// <summary>
    /// Cash-basis reading of the books: no accrual adjustments, and bills enter the
    /// trading account (turnover, purchases, returns) only when money is received
    /// or paid. Off = accrual (the default). Only while the toggle is on may bills
    /// be saved without STN/NTN — a cash bill has nothing to return on anyway.
    /// </summary>
    public bool CashBasisReports { get; init; } = true;

    /// <summary>
    /// Closing stock typed in by hand: off = closing is derived from audited counts;
    /// on = there are no counts, a typed figure is taken (Stock &amp; price take stock).
    /// </summary>
    public bool ManualClosingStock { get; init; } = true;

    /// <summary>Standard financial statements with comparatives and notes, ready to sign:
    /// income statement, financial position and cash flow.</summary>
    public bool AuditStatements { get; init; } = true;

    /// <summary>Cost of goods sold as its own statement: opening stock + purchases + expenses − closing.</summary>
    public bool CostOfSalesStatement { get; init; } = true;

    /// <summary>Fixed-asset register: each asset at cost, its accumulated depreciation
    /// and book value as at the end of the ordinary year (reducing balance, monthly,
    /// from the purchase date). Off = that card in the Audit hub stays hidden.</summary>
    public bool AssetSchedule { get; init; } = true;

    /// <summary>Accumulated depreciation and depreciation account inside the fixed assets
    /// screen, so the outlet keeps just one asset control. Off = the flat list.</summary>
    public bool DepreciationAccounts { get; init; } = true;

    /// <summary>New group, class and item accounts are approved by the owner before
    /// anything uses them — the creator's own split requires them, and someone already
    /// approved approves their own. Off = nothing to approve (each split stays as typed):
    /// a sole owner isn't asked to approve themselves.</summary>
    public bool ApproveNewMasters { get; init; } = true;

    /// <summary>Item screen extras: Party, Oil, colour, scheme, warranty, size, height, lead days</summary>
    public bool ExtraItemFields { get; init; } = true;

    /// <summary>Item variants: a bike model with several colours or sizes. Off = each
    /// colour/size is its own full item (today's behaviour); on = a Colour field and
    /// list on the item.</summary>
    public bool ItemVariants { get; init; } = true;

    /// <summary>Show the item's last supplier rate underneath in receipt and issue
    /// screens. Off = column, setting and menu action are all hidden, and stored
    /// rates remain untouched for resumed jobs.</summary>
    public bool ShowLastRate { get; init; } = true;

    /// <summary>Prefill the cost rate a new receipt line with that just-shown last
    /// rate, so a line usually needs no typing. Off = the rate starts blank and is
    /// still just a suggestion, never a validation limit. Only offered with the
    /// last-rate display above.</summary>
    public bool PrefillLastRate { get; init; } = true;

    /// <summary>
    /// Unlike the switches around it, this has no initializer, so it starts false both on a new
    /// record and when a stored file leaves it out. The CheckLevel members that follow carry their
    /// own defaults (Warn), and nothing in this record reads this value to change them. Upgraded
    /// does not touch it either, so an older file keeps whatever it stored.
    /// </summary>
    public bool Blocking { get; init; }

    /// <summary>What happens when the sale rate is below the item's minimum: a change gets a
    /// colour cue (Warn), asks for confirmation on save (Warn), or refuses the save (Block).</summary>
    public CheckLevel BelowMinimumPrice { get; init; } = CheckLevel.Warn;

    /// <summary>Sale rate above the item's retail price: red cue / ask / refuse.</summary>
    public CheckLevel AboveRetailPrice { get; init; } = CheckLevel.Warn;

    /// <summary>Party sold to while marked on hold in Customer information: ask / refuse.</summary>
    public CheckLevel OverdueCustomer { get; init; } = CheckLevel.Warn;

    /// <summary>A bill settled in cash with no customer — or a cash bill from a party marked
    /// no-cash — above the threshold below: ask / refuse.</summary>
    public CheckLevel LargeCashSale { get; init; } = CheckLevel.Warn;

    /// <summary>Cash threshold for <see cref="LargeCashSale"/> (0 = any amount counts).</summary>
    public decimal CashSaleLimit { get; init; }

    /// <summary>Sales tax invoice generated without the customer's NTN: ask / refuse.</summary>
    public CheckLevel NoNtnSale { get; init; } = CheckLevel.Warn;

    /// <summary>Bill value (tax-inclusive) above which <see cref="NoNtnSale"/> applies.</summary>
    public decimal NoNtnLimit { get; init; } = 100000m;

    /// <summary>A supplier bill whose reference number (Ref on the Bulk Receiving
    /// voucher) is already on another bill from that supplier: replace the same
    /// check the desktop shows "Invoice # already exists. Replace?".</summary>
    public CheckLevel DuplicateSupplierBill { get; init; } = CheckLevel.Warn;

    /// <summary>A stock in-line whose typed MRP is far above or below that item's
    /// last buy rate: type it twice to confirm (Warn) or refuse the save (Block).</summary>
    public CheckLevel MrpFarFromRate { get; init; } = CheckLevel.Warn;

    /// <summary>Sales tax invoice over a customer's sales-tax limit: ask / refuse.</summary>
    public CheckLevel TaxOverSale { get; init; } = CheckLevel.Warn;

    /// <summary>Transaction dated after today: ask / refuse.</summary>
    public CheckLevel FutureDate { get; init; } = CheckLevel.Warn;

    /// <summary>The sale rate falls below the item's last buy rate — how the lower MRP
    /// rounds below rate in one bill: ask / refuse.</summary>
    public CheckLevel BelowCost { get; init; } = CheckLevel.Warn;

    /// <summary>Cheque entered with no cheque number: ask / refuse.</summary>
    public CheckLevel ZeroRate { get; init; } = CheckLevel.Warn;

    /// <summary>A cheque from the same party for the same amount in the last
    /// 10 days — paste of one already paid— by cheque number when both have one, by a
    /// double date press when neither does: ask / refuse.</summary>
    public CheckLevel DuplicateCheque { get; init; } = CheckLevel.Warn;

    /// <summary>Limits are a decision, not a record. Off = no customer is refused or asked
    /// about on a limit; outstanding totals stay viewable. (The MOU's Block customer is a
    /// separate master switch and is unaffected.)</summary>
    public bool EnforceCreditLimits { get; init; } = true;
    /// <summary>On save, write today's sales, received and payments for the owner's WhatsApp
    /// wa.me link — opened, not sent (no gateway); switch off if the printer misbehaves.
    /// The desktop sends this by Twilio; the outlet prefers zero-touch SMTP links where configured.</summary>
    public bool OwnerDaySummary { get; init; } = true;

    /// <summary>Phone number (country code, no +; blank = ask when sending). With the printer
    /// summary on, today's sales/received/payments are also written for this WhatsApp number.</summary>
    public string? OwnerWhatsApp { get; init; }

    /// <summary>Fill the demo coverage company's tours automatically the first
    /// time an empty one is picked — so the windows can be checked end to end
    /// without anyone typing stock. Off = an empty company stays empty.</summary>
    public bool SampleData { get; init; } = true;

    /// <summary>Accounts page: a bill's note stays editable after it's saved
    /// (the other figures stay locked). Off = notes are frozen with the bill.</summary>
    public bool EditSavedNotes { get; init; } = true;

    /// <summary>Cheque entry lets the payment be dated later than the entry
    /// date; off = the cheque's date is its entry date, always.</summary>
    public bool PostDatedCheques { get; init; } = true;

    /// <summary>Quotations module: enquire, quote, convert, list. Off = hidden; nothing
    /// else is affected, and quotations stay on the bill tables for reports either way
    /// (the quote is read by the same queries).</summary>
    public bool Quotations { get; init; } = true;

    /// <summary>Sales orders module: from a quotation, part-fulfil against a delivery
    /// challan, balance stays open. Off = hidden; challans already written stand until
    /// deleted.</summary>
    public bool SalesOrders { get; init; } = true;

    /// <summary>Purchase orders: order a supplier, receive against a bill, balance open.</summary>
    public bool PurchaseOrders { get; init; } = true;

    /// <summary>Recurring vouchers: an approved baseline reposted on a chosen date
    /// via the void+fresh rule, idempotent per applied date.</summary>
    public bool RecurringVouchers { get; init; } = true;

    /// <summary>Output vs input tax read back by month, quarter or half-year — the
    /// self-computation, decimal-exact from stored lines.</summary>
    public bool SalesTaxReturn { get; init; } = true;

    /// <summary>Side-by-side time viewpoints: income statement, sales and purchases
    /// over two periods for a month/quarter/half-year/custom preset.</summary>
    public bool ComparativeReports { get; init; } = true;

    /// <summary>An entry must be approved before it moves the money, or while it sits
    /// over the amount below (null onward when off). The owner self-approves — a sole
    /// owner is never asked to approve anything they've entered themselves.</summary>
    public bool Approvals { get; init; } = true;

    /// <summary>Entries above this need approval when the threshold is on.</summary>
    public decimal ApprovalAbove { get; init; }

    /// <summary>Cost centres / departments: every line stamped, activity reports by
    /// centre and project, totals reconciling with the whole.</summary>
    public bool CostCentres { get; init; } = true;

    /// <summary>Sales bills can be stamped with a branch code: its
    /// own invoice series per branch, filtering, and a Sales by branch comparison.
    /// Journals and receipts stay the desktop's own (it accepted the pairs blank).</summary>
    public bool BranchInvoiceSeries { get; init; } = true;

    /// <summary>Foreign-currency parties: a party's own currency and rate on bills, a
    /// foreign total with its local (tax-inclusive) value on the printout, the rate
    /// snapshotted per bill, and receipts/cheques/card sales taking the currency.</summary>
    public bool MultiCurrency { get; init; } = true;

    /// <summary>After a receipt clears, record the gap between the living rate-board values
    /// the bill used and those the money used, and post the net to the exchange gains/losses
    /// accounts as its own voucher — nothing drifts in the daily roll-up. Off = no posting;
    /// the difference is still reported on Living values.</summary>
    public bool ExchangeDifferences { get; init; } = true;

    /// <summary>Salaries &amp; staff accounting: employees, monthly periods, salary
    /// vouchers and a voucher-level posting. Off = the payroll menu items stay hidden
    /// and no payroll voucher can post (entered ones stay, as everywhere else).</summary>
    public bool Payroll { get; init; } = true;
    /// <summary>Attendance: daily staff status registers; the calendar paints through
    /// Payroll's Salaries form, plus a standalone Staff &amp; Attendance screen with
    /// Today / History and how many today.</summary>
    public bool Attendance { get; init; } = true;

    /// <summary>Leave: staff record their own days off; when it arrives they are shown
    /// as off (suppressing the Payroll absence-deduction addition, like Paid), and the
    /// Staff &amp; Attendance screen shows who's away. Off = Leave stays its own
    /// status with default holiday/absence behaviour.</summary>
    public bool Leave { get; init; } = true;

    /// <summary>Defined-benefit gratuity (Pakistani law): one employer schedule,
    /// one staff entry per employee with the case's qualification rule, annual
    /// provisions posted as an adjusting entry, and payment vouchers that read
    /// the run down to a renewed state. Off = the Gratuity desk stays hidden;
    /// nothing else changes.</summary>
    public bool Gratuity { get; init; } = true;

    /// <summary>End-of-service settlement: one reasons table (resignation, dismissal,
    /// retirement…) and several named jobs, each staff carrying the case's statutory
    /// wiring (none, dates for gratuity, months snapshot for pension), each job its own
    /// part lines and one payment voucher on the employer's expense line. Off = the
    /// Settlement desk stays hidden.</summary>
    public bool FinalSettlement { get; init; } = true;

    /// <summary>Accounting batches: source documents scanned back to back into named
    /// batches, each document saved as its own voucher as it is entered, closing a
    /// batch prints its dated register. Off = plain Accounting Vouchers only.</summary>
    public bool Batches { get; init; } = true;

    /// <summary>Inter-company over one chart: pull another company's accounts for a
    /// chosen head. Off = that tool stays hidden; only ever used to transcribe the
    /// sister company's truth when its own file is lost.</summary>
    public bool ShareChart { get; init; } = true;

    /// <summary>New group/class/account forms start a company on its own numbering
    /// series (GL 100000, class 200000, bank 300000, cash 400000 by default, held per
    /// company, editable): numbers follow the form, and a typed number is kept.</summary>
    public bool AutoAccountCodes { get; init; } = true;

    /// <summary>Stock transfer orders between branches. Off by default (a single-branch
    /// shop has nothing to transfer); requisition → dispatch → receive with
    /// short/over accounting. See Features/Inventory/Transfers.</summary>
    public bool TransferOrders { get; init; } = true;

    /// <summary>Require manager/owner approval for transfer orders before dispatch.</summary>
    public bool TransferApproval { get; init; } = true;
    /// <summary>Carrier stamp fields on transfer orders (requisition, dispatch, receive records).</summary>
    public bool TransferTransport { get; init; } = true;

    /// <summary>Short / over received transfers: mark missing or unexpected stock in Shortages.</summary>
    public bool TransferShortages { get; init; } = true;

    /// <summary>Scanned-copy slots on transfer orders (waybill, receive paper).</summary>
    public bool TransferAttachments { get; init; } = true;

    /// <summary>Masters assign their own code (or accept the suggestion) instead of
    /// the number being generated. Off = codes are generated, as always.
    /// First consumer: item masters (this slice); parties, ledgers and code review follow.</summary>
    public bool AutoItemCodes { get; init; } = true;

    /// <summary>Customer masters follow Features.AutoCustomerCodes.</summary>
    public bool AutoCustomerCodes { get; init; } = true;

    /// <summary>Supplier masters follow Features.AutoSupplierCodes.</summary>
    public bool AutoSupplierCodes { get; init; } = true;

    /// <summary>Serial-number register: receiving a serialised item, selling it down to
    /// the sales bill's serial popup, warranty ages, withdrawal, return reinstates.
    /// Off = the Serial Numbers menu items stay hidden; register rows already recorded
    /// are kept as data (one list, consumers bolt on), and issue stamps
    /// follow their own policy.</summary>
    public bool SerialNumbers { get; init; } = true;

    /// <summary>Stock-take desk: scan or select the same codes online or offline and
    /// post a dated count review into the guarded count vouchers. Off = the Inventory
    /// menu action stays hidden and nothing else changes.</summary>
    public bool StockCount { get; init; } = true;

    /// <summary>Landed cost: add freight, port and clearance to imported stock so the
    /// average rate includes them. Off = issues stay silent (took.changed) and the
    /// Inventory menu action stays hidden.</summary>
    public bool LandedCost { get; init; } = true;

    /// <summary>Manufacturing &amp; costing: raw materials consumed against produced
    /// items by formula, turning the stock ledger's produced lines from dry movements
    /// into a costed process (job cards, recipes, labour, overheads). Off = the
    /// Inventory menu items stay hidden and nothing else changes.</summary>
    public bool Manufacturing { get; init; } = true;

    /// <summary>Bill of materials screen: define recipes (items and required qty)
    /// for production planning and costing.</summary>
    public bool MfgRecipes { get; init; } = true;

    /// <summary>Production orders: post job card code, recipe, planned quantity and
    /// produced goods from a dated screen.</summary>
    public bool MfgProductionOrders { get; init; } = true;

    /// <summary>Job cards / WIP report: open job posts versus completed, with per-job
    /// material and produced cost.</summary>
    public bool MfgWorkInProgress { get; init; } = true;

    /// <summary>Production overheads: allocate plant costs to production orders by
    /// cost centre, claim-time basis.</summary>
    public bool MfgOverheads { get; init; } = true;

    /// <summary>Request multiple items from suppliers: raise a requisition, get it
    /// approved, and print/share a purchase request sheet.</summary>
    public bool PurchaseRequisitions { get; init; } = true;

    /// <summary>Record quotes received from supplier(s) against a requisition, compare
    /// item rates side by side, and select the winning supplier.</summary>
    public bool SupplierQuotations { get; init; } = true;

    /// <summary>Import Bank Statement + Consignment (GD) + LCs: import payment, GD,
    /// IGST selection, LC documents, remarks → Import Statement. On by default (control away
    /// when the company doesn't import).</summary>
    public bool ImportLc { get; init; } = true;

    /// <summary>
    /// Import GD Loading (SAP BV60) while doing a bulk receipt: on selecting a supplier on Bulk
    /// Receiving, the host polls the host (saplogin.aspx) for that supplier's unloaded GDs and
    /// auto-fills 90% of the truck-arrival estimate into the right cost (exchange duty →
    /// Custom Duty, CD+SD+ACD → Custom Duty, IGST → IGST, demurrage → Demurrage); you adjust
    /// then save and it loads the GD with the manager's own credentials. Needs Features.ImportLc.
    /// </summary>
    public bool ImportGd { get; init; } = true;

    /// <summary>
    /// Per-party price lists: an optional price sheet per customer with its own selling
    /// price per item (and optional validity dates). Off by default — on adds an
    /// optional price list picker at the top of the sales bill screen.
    /// </summary>
    public bool PriceLists { get; init; } = true;

    /// <summary>
    /// Time-bound discount schemes (price adjustment by value on a start date, with an
    /// optional end). Off by default — on adds a Sales Schemes screen and threads the
    /// active scheme skim/discount into the sales-bill save.
    /// </summary>
    public bool SalesSchemes { get; init; } = true;

    /// <summary>
    /// Salesman commission per bill, typed on the sales bill (amount or optional %).
    /// Off by default — on adds a commission field on the bill and a payments-analysis
    /// row totalling commission by salesman.
    /// </summary>
    public bool Commission { get; init; } = true;

    /// <summary>
    /// Customer Relationship Management and Customer Journey Map: account segments, products
    /// in use and competitor supply per customer; per-customer reminders and a colour-flagged
    /// follow-up queue. Off by default — on adds CRM fields to the account screen, a journey
    /// map screen, and makes the CRM column selectable in the debtors screen.
    /// </summary>
    public bool Crm { get; init; } = true;

    /// <summary>
    /// Cheque &amp; payment-advice printing at a payment's &amp; receipt's saved. Each body lays
    /// out amount (figures + words), payee, date and a reference; all cheque and
    /// payment-advice printing is co-owned by Lornelor and can be switched off. Off by default.
    /// </summary>
    public bool ChequePrinting { get; init; } = true;

    /// <summary>
    /// Import a bank statement (CSV: date, description, debit, credit) and match its lines to
    /// receipts/payments on date + amount. Off by default — on adds an entry to the Ledger menu.
    /// </summary>
    public bool BankStatementImport { get; init; } = true;

    /// <summary>
    /// Projects &amp; jobs: lightweight projects tracking budget expenditure and billing,
    /// with an existing account/cost centre as the expenditure book. Off by default — on adds
    /// a Projects screen, an optional project picker on the voucher header, and a Projects
    /// report.
    /// </summary>
    public bool Projects { get; init; } = true;

    /// <summary>
    /// Consolidation (Combined statement): roll up several companies on this machine into one
    /// profit figure. Off by default — on adds a Combined statement screen.
    /// </summary>
    public bool Consolidation { get; init; } = true;

    /// <summary>
    /// FED Annex: the federal excise return — sales &amp; purchases, FED at the rates in
    /// force in the period. Off by default — on adds the Federal excise return screen.
    /// </summary>
    public bool FedAnnex { get; init; } = true;

    /// <summary>
    /// Fixed-asset register: record each asset with cost (automatically the balance of its account at acquisition), additions,
    /// disposals and reducing-balance depreciation, and produce the yearly schedule. Off by
    /// default — on adds a fixed-asset register screen.
    /// </summary>
    public bool FixedAssets { get; init; } = true;

    /// <summary>
    /// Budget: set a yearly budget per account per month and compare month &amp; year-to-date
    /// actual (from real transactions) against budget. Off by default — on adds a Budget report.
    /// </summary>
    public bool Budget { get; init; } = true;

    /// <summary>
    /// Bank reconciliation: check a bank ledger's statement off in date order and reconcile the
    /// difference. Off by default — on adds a Bank reconciliation screen.
    /// </summary>
    public bool BankReconciliation { get; init; } = true;

    /// <summary>
    /// Tax certificates &amp; attachments: a printed certificate/declaration per bill, taken from
    /// the GST office Certificates &amp; Attachments vault (existing layouts) — Tax invoice, Tax
    /// debit note, Sales invoice fields, Service income report, Tax income report, Payment
    /// voucher, Vendor payment attachments, and Withholding (SRB / ICT) tax certificate.
    /// Off by default — on adds certificate options to the bill printouts.
    /// </summary>
    public bool TaxCertificates { get; init; } = true;

    /// <summary>
    /// Withholding &amp; sales-tax certificate: a certificate for a receipt where tax deducted
    /// at source is withheld, and the periodic sales-tax return attachment — rows from stored
    /// sales bills inside a date range. Takes the vault's full Withholding Tax Certificate
    /// layout: deductee (name, CNIC or NTN, co. no., registration No. incl. NTN, email,
    /// address), exemption from the Ministry of Finance (S.R.O) or Income Tax Ordinance 2001
    /// section 148, instrument details, quarter and dates, tax year, withholdee BS No. and
    /// deduction date, invoice or agreement (date, number), bank instrument (pay order/demand
    /// draft/cheque/online transfer, number, date) and account number, plus a bank-name,
    /// branch, sales-tax and income-tax detail section printed beside the certificate.
    /// Off by default — on adds the forms and options.
    /// </summary>
    public bool WhtCertificates { get; init; } = true;

    /// <summary>
    /// Goods Received Note: record goods received against a purchase order (or standalone), capture
    /// batch and serial numbers, and post stock-in. Off by default — on adds a GRN screen.
    /// </summary>
    public bool Grn { get; init; } = true;

    /// <summary>
    /// Gate Dispatch Note: authorises goods leaving a wh, captures carrier details,
    /// and issues a GDN pass printed at the gate. Off by default — on adds a GDN screen.
    /// </summary>
    public bool Gdn { get; init; } = true;

    /// <summary>
    /// FBR Purchase Invoice import (DI): Fill FBR Invoice Details in the bill screen's menu downloads FBR invoices by number and fills that same
    /// screen with supplier, line items, sales tax, further sales tax rows, environmental tax and
    /// FED / withholding tax as the FBR data reads. Off by default — on adds the menu item.
    /// </summary>
    public bool FbrPurchaseImport { get; init; } = true;

    /// <summary>
    /// Team accounting allocations: export each saved day of sales as a CSV apportioned across
    /// the user's teams by that company's own segmentation percentages. Off by default — on
    /// adds a Monthly collection screen reached from Day Closing and the Index.
    /// </summary>
    public bool TeamCollections { get; init; } = true;

    /// <summary>
    /// Document management: attach a PDF, image, Word or Excel document to almost any entry
    /// screen — bills, vouchers, accounts, items, projects, staff. Off by default — on puts a
    /// Documents button on each view (and its print preview), counted in the window's Output
    /// menu, with the attachments listed under Windows › Documents.
    /// </summary>
    public bool Documents { get; init; } = true;

    /// <summary>
    /// Service Package sales transaction: master defining period services
    /// of named groups of items, sold against a customer's account with a tracking
    /// code / serial, then rendered per visit until the days complete. Off by
    /// default — on adds the Service Packages menu (masters, sale, rendering,
    /// resumed run).
    /// </summary>
    public bool ServicePackages { get; init; } = true;

    /// <summary>
    /// No summary is given here. This defaults to true like the other switches. Neither
    /// WithoutTaxParts nor Upgraded changes it, so it keeps its stored value through both.
    /// </summary>
    public bool Pos { get; init; } = true;
    /// <summary>Turn barcode printing on/off from here.</summary>
    public bool Barcodes { get; init; } = true;

    /// <summary>
    /// Print a sales bill the instant it's saved from the quick print dialog,
    /// or straight to a file /printer. Off = nothing prints except from the
    /// bill screen's own print buttons, which always work.
    /// </summary>
    public bool QuickInvoice { get; init; } = true;

    /// <summary>Scientific calculator as its own window in the Windows menu.</summary>
    public bool Calculator { get; init; } = true;

    /// <summary>Smooth flyout/fade animations on menus, open/close, and window moves.
    /// Off = every change is instant.</summary>
    public bool Animations { get; init; } = true;

    /// <summary>Show every form (bill, item, account, ...) as a small window in
    /// the shell — many at once, movable — instead of one full-screen form.
    /// The start page always stays behind.</summary>
    public bool FormsInWindows { get; init; } = true;

    /// <summary>Reports open as their own resizable windows in the strip instead
    /// of replacing the whole screen.</summary>
    public bool ReportsInWindows { get; init; } = true;

    /// <summary>The index's chart opens as its own movable window instead of
    /// covering the index.</summary>
    public bool ChartInWindow { get; init; } = true;

    /// <summary>
    /// Resize an item photo to at most 800x600 when picking it. Photos in the app
    /// are stored as-is (no shrinking), so adding one doesn't resize.
    /// </summary>
    public bool ShrinkPhotos { get; init; } = true;

    /// <summary>Play the Windows forward sound when a saving BulkBooks operation completes.</summary>
    public bool CompletionSound { get; init; } = true;

    /// <summary>Customer masters carry an NTN field (off = the field is hidden and keeps whatever was there).</summary>
    public bool CustomerNtn { get; init; } = true;

    /// <summary>Bills carry a free-text "Description" column and the stock VOUCHER a
    /// top "General Description" line. Off = the columns/line don't exist at all
    /// (ItemStockMovements.Description, StockVouchers.GeneralDescription); the printout's
    /// per-row description blocks use the same switch.</summary>
    public bool InvoiceLineDescription { get; init; } = true;

    /// <summary>Route/salesman layer for distribution: shop types, routes, assign,
    /// trip sheet (plan + check-off), coverage and sequence/order-taking each
    /// read them (the assignment reads on the party master).
    /// Off = the module is hidden; the party fields stay inert where they were
    /// typed, nothing breaks.</summary>
    public bool Distribution { get; init; } = true;
    /// <summary>Adds a list of delivery/route names a party can be assigned to</summary>
    public bool DistRoutes { get; init; } = true;
    /// <summary>Adds a shop-type list (kiryana, people of menu — the MOU is only for shop category) per retailer</summary>
    public bool DistShopTypes { get; init; } = true;
    /// <summary>Reseat each route's salesmen weight-most-first by settlement days owed</summary>
    public bool DistCreditDays { get; init; } = true;

    /// <summary>Give each route a printed list: every item to carry with a quantity field,
    /// billing start; the carton view reads the list for qtys</summary>
    public bool DistLoadSheets { get; init; } = true;

    /// <summary>Salesman's Products Return &amp; Reasons: the return turns the
    /// carton (surplus + returns = carried); a reason's stock action decides</summary>
    public bool DistReturnSheets { get; init; } = true;

    /// <summary>Per-van current stock = opening (from the load sheets) + Issue lines
    /// (load-outs) − cartons (selling) − returns; clears on a new
    /// load-out. Off = the view hidden, nothing else changes.</summary>
    public bool DistVanStock { get; init; } = true;

    /// <summary>Overstock Recovery Sheet: a takeaway grid like the surplus return,
    /// priced per city through the recovery market matrix, credited by the switch's
    /// star — applied after the cartons, earmarked not waste. Off = the view
    /// remind that the carton screen's surplus return is the way.</summary>
    public bool DistRecoverySheets { get; init; } = true;

    /// <summary>Cash Up reconciles to the buty — the salesman's
    /// Receipts (cash and cheque) replace the money fields, bank the buty's
    /// deposit; the office saw the till before this moment too</summary>
    public bool DistCashUp { get; init; } = true;

    /// <summary>Value on Claim sheets (book price from the load sheet where
    /// one rides; nothing where the company carried no prices)</summary>
    public bool DistClaims { get; init; } = true;

    /// <summary>Route damaged returns from the surplus against a route to an
    /// expiry list, only where the item masters' expiry is tracked, priced
    /// through the expiry market matrix</summary>
    public bool DistDamagedReturns { get; init; } = true;

    /// <summary>Monthly targets against sales</summary>
    public bool DistTargets { get; init; } = true;

    /// <summary>Goods near expiry held in the warehouse</summary>
    public bool DistNearExpiry { get; init; } = true;

    /// <summary>Called calls, and outlets a salesman hasn't been called on</summary>
    public bool DistProductivity { get; init; } = true;

    /// <summary>Secondary sales: what the salesmen placed with the retailers, recorded
    /// only from sales already on the system — coverage tied out from bills, mismatches
    /// kept on a need-action list</summary>
    public bool DistSecondarySales { get; init; } = true;

    /// <summary>Vehicle fuel, maintenance and tyre running costs per van, fed by the
    /// company's own vouchers — the per-purchase home stays the voucher (the voucher invariant)</summary>
    public bool DistVehicleCosts { get; init; } = true;

    /// <summary>The ledger list, in All ledgers, can be switched on from here, letting
    /// someone trial the company's real accounts — that ledgers screen marks them
    /// as working exactly as they do in the system.</summary>
    public bool LedgerItems { get; init; } = true;

    /// <summary>The list 2/ledger names view, in All ledgers, can be switched on from here, letting
    /// someone trial the company's real accounts — that ledgers screen marks them
    /// as working exactly as they do in the system.</summary>
    public bool LedgerNames { get; init; } = true;

    /// <summary>Double-clicking an item or supplier in the In/Out or Stock &amp; price
    /// report opens a screen on that one item/supplier: every stock movement, sales
    /// and receipts, with charts of rate, receipt quantity and sale quantity by day.
    /// Off = the report's look-up action stays hidden.</summary>
    public bool InventoryDrillDown { get; init; } = true;

    /// <summary>Sales bill &amp; day-close footer: named charges (fuel, labour…) with a
    /// default taxability; the day closes into expense accounts and optionally
    /// overwrites invoice lines to a chosen item (split by value).</summary>
    public bool BillCharges { get; init; } = true;

    /// <summary>Named charges available on the sales bill: name + sales-tax rate
    /// (0 = exempt). A charge typed on a bill that isn't listed still works as
    /// typed, at the rate entered — the list is presets plus memory.</summary>
    public List<BillChargeDefinition> BillChargeList { get; init; } = DefaultBillCharges();

    /// <summary>The sales bill's free "fields of information": a text field each named here.
    /// Off = no entry fields and no Fields selector (the column stays; rows reset to blank
    /// when the bill's fields→columns mapping changes).</summary>
    public bool InvoiceCustomFields { get; init; } = true;

    /// <summary>
    /// Names for the bill's ten field columns (Fields.ColumnSlots order; blank =
    /// the default 'Field n'). Only meaningful with <see cref="InvoiceCustomFields"/>;
    /// a bill only takes the names being pulled in (the desktop's CheckFieldsNames).
    /// </summary>
    public List<string> InvoiceFieldNames { get; init; } = DefaultInvoiceFieldNames();

    /// <summary>Sales bill Customer pane: a remote "Deliver To" party and its d…/f… fields
    /// on the printout — the MOU's 'Remote customer' demo (off).</summary>
    public bool ShowDeliverTo { get; init; }

    /// <summary>Tags/hashtags on a bill: a field under Reference (space-separated words
    /// prefixed with '#' — autocomplete from past bills, plain words stored as-is) and
    /// 2nd Hand Stock matching extended to item tags plus production Job Card Number. A field where hashtag are #Pending, #NewArrival, #diff ...when you are working you can select # and all last year values come when we are saving.</summary>
    public bool Tags { get; init; } = true;

    /// <summary>The 'Print Labels' dialog (MOU: Features.AddressLabels = False): print
    /// addresses of the currently filtered parties on 4x15 label sheets. No switch = the menu item stays hidden.</summary>
    public bool AddressLabels { get; init; } = true;

    /// <summary>
    /// Email subject line for sales bills (SMTP "Send to email" only — the "Email the invoice"
    /// menu item): '{no}' = default 'Invoice {no}' (just 'Invoice ' with numbering
    /// off), '{invoice}' = the number protected today's 'Invoice No.' format. Use {no} or {invoice}
    /// for cheque/payment-advice mail subjects the same way. The own server's sending subject wins with the saved grid.
    /// </summary>
    public string InvoiceEmailSubject { get; init; } = DefaultInvoiceEmailSubject;

    /// <summary>Keys of reports this company hides from its Reports menu (dynamic off by default) — e.g. MOU's can't-open FBR reports.</summary>
    public List<string> HiddenReports { get; init; } = [];

    /// <summary>
    /// The pattern is true when HiddenReports is null or empty, and then every key shows; a null
    /// list is handled the same as an empty one instead of throwing. Otherwise a report is hidden
    /// only when its key is in the list. List.Contains uses the default string equality, which is
    /// ordinal and case-sensitive: with HiddenReports = ["Abc"], ShowsReport("abc") is true and
    /// ShowsReport("Abc") is false. A key listed twice acts the same as once. A null key shows
    /// unless the list itself holds a null entry.
    /// </summary>
    public bool ShowsReport(string key) => HiddenReports is not { Count: > 0 } hidden || !hidden.Contains(key);

    /// <summary>Version of these options (stamp stable upgrades raise in the adapter list).</summary>
    public int Version { get; init; }

    /// <summary>Carries a pre-version file's saved options onto every later release: a stable
    /// upgrade's reader may default a new member on, and the switch then turns it off.
    /// Existing companies keep what they saved.</summary>
    public FeatureOptions Upgraded() => Version < 2
        ? this with
        {
            PostDatedCheques = true, Quotations = true, SalesOrders = true, PurchaseOrders = true,
            RecurringVouchers = true, SalesTaxReturn = true, ComparativeReports = true,
            CostCentres = true, MultiCurrency = true, ExchangeDifferences = true, Version = 2,
        }
        : this;
}
