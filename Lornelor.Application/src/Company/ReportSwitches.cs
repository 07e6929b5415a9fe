/*
 * Holds a fixed catalogue of reports as code, label and group tuples, exposed as two read-only
 * lists that are built once, when the class is first used. The second list is the first in the
 * same order with one extra entry appended, so a report added to All also shows up in ForRoles.
 * Groups are plain strings repeated on each entry, not a separate type. Entries of one group are
 * not kept together: the "Stock" and "Financial statements" entries each appear in more than one
 * run. Any grouping for display must therefore go by the group value, not by position.
 */
namespace Lornelor.Application.Features.Company;

/// <summary>The pickable reports, each with its code, label and group. ForRoles is the same list
/// with the party statement added. Constant data, kept in this one place.</summary>
public static class ReportSwitches
{
    /// <summary>
    /// All 57 codes here are distinct. A new entry should use a code not already present, or a
    /// lookup by code could match two reports. Codes are compact identifiers; labels are the text
    /// shown and may change without touching the code. The group string must match an existing one
    /// exactly, or the entry forms a group of its own. For example, "Stock " with a trailing space
    /// would be kept apart from "Stock".
    /// </summary>
    public static IReadOnlyList<(string Code, string Label, string Group)> All { get; } =
    [
        ("BalanceSheet",  "Balance Sheet",               "Financial statements"),
        ("ProfitAndLoss", "Profit & Loss",               "Financial statements"),
        ("CashFlow",      "Cash Flow",                   "Financial statements"),
        ("TrialBalance",  "Trial Balance",               "Financial statements"),
        ("AccountSummary","Account Summary",             "Books"),
        ("DayBook",       "Day Book",                    "Books"),
        ("CashBook",      "Cash Book",                   "Books"),
        ("BankBook",      "Bank Book",                   "Books"),
        ("TaxSummary",    "Tax Summary",                 "Books"),
        ("Ledger",        "Account Ledger",              "Books"),
        ("StockSummary",      "Stock Summary",               "Stock"),
        ("InventorySummary",  "Inventory Valuation",         "Stock"),
        ("StockLedger",   "Item Stock Ledger",           "Stock"),
        ("SlowMovingStock", "Slow-moving Stock",         "Stock"),
        ("ReorderList",     "Items to Reorder",          "Stock"),
        ("TransfersInTransit", "Stock in Transit",       "Stock"),
        ("TransferRegister", "Transfer Register",        "Stock"),
        ("ArAging",       "A/R Ageing",                  "Other reports"),
        ("ApAging",       "A/P Ageing",                  "Other reports"),
        ("SalesByCustomer","Sales by Customer",          "Other reports"),
        ("SalesByProduct", "Sales by Product",           "Other reports"),
        ("SalesByItemGroup", "Sales by Item Group",      "Other reports"),
        ("SalesByCustomerGroup", "Sales by Customer Group", "Other reports"),
        ("SalesDetail",    "Sales Detail by Item",       "Other reports"),
        ("SalesByBrand",   "Sales by Brand",             "Other reports"),
        ("StockByBrand",   "Stock by Brand",             "Stock"),
        ("StockMovement",  "Stock Movement by Warehouse","Stock"),
        ("SalesBySalesperson","Sales by Salesperson",    "Other reports"),
        ("PurchasesBySupplier","Purchases by Supplier",  "Other reports"),
        ("PurchasesByProduct","Purchases by Product",    "Other reports"),
        ("PurchaseRegister","Purchase Register",         "Other reports"),
        ("AdvanceTaxCollected","Advance Tax Collected by Suppliers","Other reports"),
        ("SalesByTaxRate", "Sales by GST Rate",                     "Other reports"),
        ("SalesByScenario","Sales by FBR Scenario",                 "Other reports"),
        ("PurchasesByScenario","Purchases by FBR Scenario",         "Other reports"),
        ("EquityStatement","Changes in Equity",          "Financial statements"),
        ("Ratios",         "Ratio Analysis",             "Financial statements"),
        ("FundsFlow",      "Funds Flow",                 "Financial statements"),
        ("ProfitByItem",   "Profit by Item",             "Profit"),
        ("ProfitByCustomer","Profit by Customer",        "Profit"),
        ("CustomerItems",  "One Customer, All Items",    "Sales and purchase checks"),
        ("ItemCustomers",  "One Item, All Customers",    "Sales and purchase checks"),
        ("SupplierItems",  "One Supplier, All Items",    "Sales and purchase checks"),
        ("ItemSuppliers",  "One Item, All Suppliers",    "Sales and purchase checks"),
        ("Collections",    "Collections (overdue invoices)","Money owed"),
        ("UnpaidInvoices", "Unpaid Invoices",            "Money owed"),
        ("UnpaidBills",    "Unpaid Bills",               "Money owed"),
        ("InvoicesWithPayments",  "Invoices with Payments","Money owed"),
        ("BillsWithPayments",     "Bills with Payments",   "Money owed"),
        ("MissingNumbers", "Missing Numbers",            "Checks"),
        ("JournalCheck",   "Journal Check",              "Checks"),
        ("ProfitByTag",    "Profit by Tag",              "Profit"),
        ("PriceList",      "Price List",                 "Stock"),
        ("StatementBalanceSheet", "Balance Sheet (audit layout)", "Financial statements"),
        ("StatementProfitAndLoss","Profit and Loss (audit layout)", "Financial statements"),
        ("CostOfSalesStatement", "Cost of Sales Statement", "Financial statements"),
        ("FixedAssetSchedule", "Fixed Asset Schedule", "Financial statements")
    ];

    /// <summary>
    /// Static initialisers run in the order they are written, so All is already filled when the
    /// spread copies it here. If this property were moved above All, the spread would meet a null
    /// list and fail when the class is first used. The party statement is not in All, so this list
    /// holds 58 entries and differs from All only by that last one.
    /// </summary>
    public static IReadOnlyList<(string Code, string Label, string Group)> ForRoles { get; } =
        [.. All, ("PartyStatement","Customer / Supplier Statement","Other reports")];
}
