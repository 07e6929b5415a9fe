namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The standard chart of accounts. Codes are numeric and hierarchical: a
/// one-digit class (1 Assets, 2 Liabilities, 3 Equity, 4 Revenue, 5 Cost of
/// Sales, 6 Expenses, 7 Tax), a two-digit group, a four-digit head and a
/// seven-digit account below it. Every row below a class names its parent,
/// whose code is the prefix of its own.
///
/// <see cref="Chart2026"/> keeps the earlier four-digit numbering, and
/// <see cref="Renumber2027"/> maps each of its codes to the current one.
/// </summary>
public static class StandardChartOfAccounts
{
    /// <summary>The deepest account hierarchy supported.</summary>
    public const int MaxLevels = 6;

    /// <summary>Code of the Cash and Cash Equivalents group in <see cref="Chart2026"/>.</summary>
    public const string CashAndEquivalents2026 = "1110";

    /// <summary>A group row.</summary>
    static StandardAccount G(string code, string name, Domain.Enums.AccountType type, string? parent = null) =>
        new(code, name, type, parent, true);

    /// <summary>A leaf account row.</summary>
    static StandardAccount A(string code, string name, Domain.Enums.AccountType type, string parent) =>
        new(code, name, type, parent, false);

    /// <summary>The account with this code today, or null.</summary>
    public static StandardAccount? Find(string code) =>
        All.FirstOrDefault(a => a.Code == code);

    /// <summary>The account with this code in <see cref="Chart2026"/>, or null.</summary>
    public static StandardAccount? Find2026(string code) =>
        Chart2026.FirstOrDefault(a => a.Code == code);

    /// <summary>
    /// Translates a code from the 2026 numbering to the one in use now. Codes
    /// that did not move pass through unchanged.
    /// </summary>
    public static string Current(string code) =>
        Renumber2027.TryGetValue(code, out string? next) ? next : code;

    /// <summary>The current chart, groups and accounts in tree order.</summary>
    public static IReadOnlyList<StandardAccount> All { get; } =
    [
        // ------------------------------------------------------------
        // 1. ASSETS
        // ------------------------------------------------------------
        G("1", "Assets", Domain.Enums.AccountType.Asset),

        G("11", "Current Assets", Domain.Enums.AccountType.Asset, parent: "1"),

            G("1101", "Cash in Hand", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1101001", "Main Cash", Domain.Enums.AccountType.Asset, parent: "1101"),
                A("1101002", "Petty Cash", Domain.Enums.AccountType.Asset, parent: "1101"),

            G("1102", "Bank Accounts", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1102001", "Main Bank Account", Domain.Enums.AccountType.Asset, parent: "1102"),

            G("1103", "Trade and Other Receivables", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1103001", "Trade Debtors (Customers)", Domain.Enums.AccountType.Asset, parent: "1103"),
                A("1103002", "Due from Collectors", Domain.Enums.AccountType.Asset, parent: "1103"),
                A("1103003", "Other Receivables", Domain.Enums.AccountType.Asset, parent: "1103"),

            G("1104", "Inventory", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1104001", "Stock in Trade", Domain.Enums.AccountType.Asset, parent: "1104"),

            G("1105", "Advances, Deposits and Prepayments", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1105001", "Advances to Suppliers", Domain.Enums.AccountType.Asset, parent: "1105"),
                A("1105002", "Advances to Staff", Domain.Enums.AccountType.Asset, parent: "1105"),
                A("1105003", "Security Deposits", Domain.Enums.AccountType.Asset, parent: "1105"),
                A("1105004", "Prepaid Expenses", Domain.Enums.AccountType.Asset, parent: "1105"),
                A("1105099", "Other Advances and Prepayments", Domain.Enums.AccountType.Asset, parent: "1105"),

            G("1106", "Tax Recoverable", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1106001", "Sales Tax Input (Recoverable)", Domain.Enums.AccountType.Asset, parent: "1106"),
                A("1106002", "Income Tax Deducted at Source", Domain.Enums.AccountType.Asset, parent: "1106"),
                A("1106003", "Advance Income Tax Paid", Domain.Enums.AccountType.Asset, parent: "1106"),
                A("1106004", "Advance Tax u/s 236G", Domain.Enums.AccountType.Asset, parent: "1106"),
                A("1106005", "Advance Tax u/s 236H", Domain.Enums.AccountType.Asset, parent: "1106"),
                A("1106006", "Advance Income Tax on Imports u/s 148", Domain.Enums.AccountType.Asset, parent: "1106"),

            G("1107", "Short-term Investments and Deposits", Domain.Enums.AccountType.Asset, parent: "11"),
                A("1107001", "Short-term Investments", Domain.Enums.AccountType.Asset, parent: "1107"),

        G("12", "Non-Current Assets", Domain.Enums.AccountType.Asset, parent: "1"),

            G("1201", "Property, Plant and Equipment", Domain.Enums.AccountType.Asset, parent: "12"),
                A("1201001", "Land and Buildings", Domain.Enums.AccountType.Asset, parent: "1201"),
                A("1201002", "Machinery and Equipment", Domain.Enums.AccountType.Asset, parent: "1201"),
                A("1201003", "Furniture and Fixtures", Domain.Enums.AccountType.Asset, parent: "1201"),
                A("1201004", "Vehicles", Domain.Enums.AccountType.Asset, parent: "1201"),
                A("1201005", "Computers and IT Equipment", Domain.Enums.AccountType.Asset, parent: "1201"),

            G("1202", "Accumulated Depreciation", Domain.Enums.AccountType.ContraAsset, parent: "12"),
                A("1202001", "Accumulated Depreciation - Land and Buildings", Domain.Enums.AccountType.ContraAsset, parent: "1202"),
                A("1202002", "Accumulated Depreciation - Machinery and Equipment", Domain.Enums.AccountType.ContraAsset, parent: "1202"),
                A("1202003", "Accumulated Depreciation - Furniture and Fixtures", Domain.Enums.AccountType.ContraAsset, parent: "1202"),
                A("1202004", "Accumulated Depreciation - Vehicles", Domain.Enums.AccountType.ContraAsset, parent: "1202"),
                A("1202005", "Accumulated Depreciation - Computers and IT Equipment", Domain.Enums.AccountType.ContraAsset, parent: "1202"),
                A("1202099", "Accumulated Depreciation - Before Split by Class", Domain.Enums.AccountType.ContraAsset, parent: "1202"),

            G("1203", "Intangibles", Domain.Enums.AccountType.Asset, parent: "12"),
                A("1203001", "Intangible Assets", Domain.Enums.AccountType.Asset, parent: "1203"),

            G("1204", "Non-current Investments", Domain.Enums.AccountType.Asset, parent: "12"),
                A("1204001", "Long-term Investments", Domain.Enums.AccountType.Asset, parent: "1204"),

            G("1205", "Long-term Deposits and Prepayments", Domain.Enums.AccountType.Asset, parent: "12"),
                A("1205001", "Long-term Deposits", Domain.Enums.AccountType.Asset, parent: "1205"),

        // ------------------------------------------------------------
        // 2. LIABILITIES
        // ------------------------------------------------------------
        G("2", "Liabilities", Domain.Enums.AccountType.Liability),

        G("21", "Current Liabilities", Domain.Enums.AccountType.Liability, parent: "2"),

            G("2101", "Trade and Other Payables", Domain.Enums.AccountType.Liability, parent: "21"),
                A("2101001", "Trade Creditors (Suppliers)", Domain.Enums.AccountType.Liability, parent: "2101"),
                A("2101002", "Accrued Expenses", Domain.Enums.AccountType.Liability, parent: "2101"),
                A("2101003", "Salaries Payable", Domain.Enums.AccountType.Liability, parent: "2101"),
                A("2101004", "Other Payables", Domain.Enums.AccountType.Liability, parent: "2101"),
                A("2101005", "Goods Received Not Yet Billed", Domain.Enums.AccountType.Liability, parent: "2101"),
                A("2101006", "Expense Claims Payable", Domain.Enums.AccountType.Liability, parent: "2101"),

            G("2102", "Taxes Payable", Domain.Enums.AccountType.Liability, parent: "21"),
                A("2102001", "Sales Tax Payable (Output)", Domain.Enums.AccountType.Liability, parent: "2102"),
                A("2102002", "Further Tax Payable", Domain.Enums.AccountType.Liability, parent: "2102"),
                A("2102003", "FED Payable", Domain.Enums.AccountType.Liability, parent: "2102"),
                A("2102004", "Advance Income Tax Collected (236G/236H)", Domain.Enums.AccountType.Liability, parent: "2102"),
                A("2102005", "Income Tax Payable", Domain.Enums.AccountType.Liability, parent: "2102"),

            G("2103", "WHT Payable", Domain.Enums.AccountType.Liability, parent: "21"),
                A("2103001", "WHT Payable (no section)", Domain.Enums.AccountType.Liability, parent: "2103"),

            G("2104", "Short-term Borrowings", Domain.Enums.AccountType.Liability, parent: "21"),
                A("2104001", "Short-term Loans", Domain.Enums.AccountType.Liability, parent: "2104"),
                A("2104002", "Running Finance (Overdraft)", Domain.Enums.AccountType.Liability, parent: "2104"),

            G("2105", "Advances from Customers", Domain.Enums.AccountType.Liability, parent: "21"),
                A("2105001", "Customer Advances / Unearned Revenue", Domain.Enums.AccountType.Liability, parent: "2105"),

        G("22", "Non-Current Liabilities", Domain.Enums.AccountType.Liability, parent: "2"),

            G("2201", "Long-term Financing", Domain.Enums.AccountType.Liability, parent: "22"),
                A("2201001", "Long-term Loans", Domain.Enums.AccountType.Liability, parent: "2201"),

            G("2202", "Deferred Liabilities", Domain.Enums.AccountType.Liability, parent: "22"),
                A("2202001", "Deferred Tax Liability", Domain.Enums.AccountType.Liability, parent: "2202"),

        // ------------------------------------------------------------
        // 3. EQUITY
        // ------------------------------------------------------------
        G("3", "Equity", Domain.Enums.AccountType.Equity),

        G("31", "Owner's Equity", Domain.Enums.AccountType.Equity, parent: "3"),

            G("3101", "Capital and Reserves", Domain.Enums.AccountType.Equity, parent: "31"),
                A("3101001", "Share Capital / Owner's Capital", Domain.Enums.AccountType.Equity, parent: "3101"),
                A("3101002", "Reserves", Domain.Enums.AccountType.Equity, parent: "3101"),
                A("3101003", "Retained Earnings", Domain.Enums.AccountType.Equity, parent: "3101"),
                A("3101004", "Drawings / Dividends", Domain.Enums.AccountType.Equity, parent: "3101"),
                A("3101005", "Difference in Opening Balances", Domain.Enums.AccountType.Equity, parent: "3101"),

        // ------------------------------------------------------------
        // 4. REVENUE
        // ------------------------------------------------------------
        G("4", "Revenue", Domain.Enums.AccountType.Revenue),

        G("41", "Operating Revenue", Domain.Enums.AccountType.Revenue, parent: "4"),

            G("4101", "Sales and Services", Domain.Enums.AccountType.Revenue, parent: "41"),
                A("4101001", "Sales", Domain.Enums.AccountType.Revenue, parent: "4101"),
                A("4101002", "Service Income", Domain.Enums.AccountType.Revenue, parent: "4101"),
                A("4101099", "Sales Returns", Domain.Enums.AccountType.ContraRevenue, parent: "4101"),

        G("42", "Other Income", Domain.Enums.AccountType.Revenue, parent: "4"),

            G("4201", "Other Operating Income", Domain.Enums.AccountType.Revenue, parent: "42"),
                A("4201001", "Interest Income", Domain.Enums.AccountType.Revenue, parent: "4201"),
                A("4201002", "Gain on Disposal of Assets", Domain.Enums.AccountType.Revenue, parent: "4201"),
                A("4201003", "Discount Received", Domain.Enums.AccountType.Revenue, parent: "4201"),
                A("4201004", "Miscellaneous Income", Domain.Enums.AccountType.Revenue, parent: "4201"),
                A("4201099", "Exchange Gain", Domain.Enums.AccountType.Revenue, parent: "4201"),

        // ------------------------------------------------------------
        // 5. COST OF SALES
        // ------------------------------------------------------------
        G("5", "Cost of Sales", Domain.Enums.AccountType.Expense),

        G("51", "Cost of Goods Sold", Domain.Enums.AccountType.Expense, parent: "5"),

            G("5101", "Purchases and Stock", Domain.Enums.AccountType.Expense, parent: "51"),
                A("5101001", "Opening Inventory", Domain.Enums.AccountType.Expense, parent: "5101"),
                A("5101002", "Purchases", Domain.Enums.AccountType.Expense, parent: "5101"),
                A("5101003", "Purchase Returns", Domain.Enums.AccountType.ContraCost, parent: "5101"),
                A("5101004", "Freight Inward / Carriage", Domain.Enums.AccountType.Expense, parent: "5101"),
                A("5101005", "Cost of Stock Sold", Domain.Enums.AccountType.Expense, parent: "5101"),
                A("5101006", "Damaged and Expired Stock", Domain.Enums.AccountType.Expense, parent: "5101"),
                A("5101007", "Closing Stock", Domain.Enums.AccountType.ContraCost, parent: "5101"),
                A("5101098", "Closing Stock Adjustment", Domain.Enums.AccountType.Expense, parent: "5101"),

        // ------------------------------------------------------------
        // 6. EXPENSES
        // ------------------------------------------------------------
        G("6", "Expenses", Domain.Enums.AccountType.Expense),

        G("61", "Operating Expenses", Domain.Enums.AccountType.Expense, parent: "6"),

            G("6101", "Administrative Expenses", Domain.Enums.AccountType.Expense, parent: "61"),
                A("6101001", "Salaries and Wages", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101002", "Rent", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101003", "Utilities", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101004", "Office Supplies", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101005", "Telephone and Internet", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101006", "Repairs and Maintenance", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101007", "Legal and Professional Fees", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101008", "Travelling and Conveyance", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101098", "Rounded Off", Domain.Enums.AccountType.Expense, parent: "6101"),
                A("6101099", "Miscellaneous Expenses", Domain.Enums.AccountType.Expense, parent: "6101"),

            G("6102", "Selling and Distribution Expenses", Domain.Enums.AccountType.Expense, parent: "61"),
                A("6102001", "Freight Outward / Delivery", Domain.Enums.AccountType.Expense, parent: "6102"),
                A("6102002", "Advertising and Promotion", Domain.Enums.AccountType.Expense, parent: "6102"),
                A("6102003", "Sales Commission", Domain.Enums.AccountType.Expense, parent: "6102"),
                A("6102004", "Discount Allowed", Domain.Enums.AccountType.Expense, parent: "6102"),
                A("6102005", "Bad Debts Written Off", Domain.Enums.AccountType.Expense, parent: "6102"),
                A("6102099", "Other Selling Expenses", Domain.Enums.AccountType.Expense, parent: "6102"),

            G("6103", "Depreciation and Amortization", Domain.Enums.AccountType.Expense, parent: "61"),
                A("6103001", "Depreciation", Domain.Enums.AccountType.Expense, parent: "6103"),
                A("6103002", "Amortization", Domain.Enums.AccountType.Expense, parent: "6103"),
                A("6103003", "Loss on Disposal of Assets", Domain.Enums.AccountType.Expense, parent: "6103"),

            G("6104", "Finance Costs", Domain.Enums.AccountType.Expense, parent: "61"),
                A("6104001", "Interest Expense", Domain.Enums.AccountType.Expense, parent: "6104"),
                A("6104002", "Bank Charges", Domain.Enums.AccountType.Expense, parent: "6104"),
                A("6104099", "Exchange Loss", Domain.Enums.AccountType.Expense, parent: "6104"),

        G("7", "Tax", Domain.Enums.AccountType.Expense),

        G("71", "Income Tax", Domain.Enums.AccountType.Expense, parent: "7"),

            G("7101", "Income Tax Expense", Domain.Enums.AccountType.Expense, parent: "71"),
                A("7101001", "Current Income Tax", Domain.Enums.AccountType.Expense, parent: "7101"),
                A("7101002", "Deferred Tax", Domain.Enums.AccountType.Expense, parent: "7101"),
    ];

    /// <summary>
    /// Code in <see cref="Chart2026"/> → the code that carries the same account
    /// in <see cref="All"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Renumber2027 { get; } =
        new Dictionary<string, string>
        {
            // Cash in Hand.
            ["1000"] = "1", ["1100"] = "11",
            ["1111"] = "1101", ["11111"] = "1101001", ["11112"] = "1101002",

            // Bank Accounts.
            ["1112"] = "1102", ["11121"] = "1102001",

            // Trade and Other Receivables.
            ["1120"] = "1103", ["1121"] = "1103001", ["1122"] = "1103002", ["1123"] = "1103003",

            // Inventory.
            ["1130"] = "1104", ["1131"] = "1104001",

            // Advances, Deposits and Prepayments.
            ["1140"] = "1105", ["1141"] = "1105001", ["1142"] = "1105002",
            ["1143"] = "1105003", ["1144"] = "1105004", ["1149"] = "1105099",

            // Tax Recoverable.
            ["1150"] = "1106", ["1151"] = "1106001", ["1152"] = "1106002", ["1153"] = "1106003",
            ["1160"] = "1107001",

            // Property, Plant and Equipment.
            ["1200"] = "12",
            ["1210"] = "1201", ["1211"] = "1201001", ["1212"] = "1201002", ["1213"] = "1201003",
            ["1214"] = "1201004", ["1215"] = "1201005",
            ["1219"] = "1202099", ["1220"] = "1203001", ["1230"] = "1204001", ["1240"] = "1205001",

            // Liabilities and equity.
            ["2000"] = "2", ["2100"] = "21",
            ["2110"] = "2101", ["2111"] = "2101001", ["2112"] = "2101002", ["2113"] = "2101003",
            ["2114"] = "2101004", ["2115"] = "2101005",
            ["2120"] = "2102", ["2121"] = "2102001", ["2122"] = "2102002", ["2123"] = "2102003",
            ["2124"] = "2102004", ["2126"] = "2102005",
            ["2127"] = "2103", ["2125"] = "2103001",
            ["2130"] = "2104", ["2131"] = "2104001", ["2132"] = "2104002",
            ["2140"] = "2105001",
            ["2200"] = "22", ["2210"] = "2201001", ["2220"] = "2202001",
            ["3000"] = "3", ["3100"] = "31",
            ["3110"] = "3101001", ["3120"] = "3101002", ["3130"] = "3101003", ["3140"] = "3101004",
            ["3150"] = "3101005",

            // Revenue and cost of sales.
            ["4000"] = "4", ["4100"] = "41",
            ["4110"] = "4101001", ["4120"] = "4101002", ["4190"] = "4101099",
            ["4200"] = "42",
            ["4210"] = "4201001", ["4220"] = "4201002", ["4230"] = "4201003", ["4240"] = "4201004",
            ["4290"] = "4201099",
            ["5000"] = "5", ["5100"] = "51",
            ["5110"] = "5101001", ["5120"] = "5101002", ["5130"] = "5101003", ["5140"] = "5101004",
            ["5150"] = "5101005",

            // Expenses.
            ["6000"] = "6", ["6100"] = "6101",
            ["6110"] = "6101001", ["6120"] = "6101002", ["6130"] = "6101003", ["6140"] = "6101004",
            ["6150"] = "6101005", ["6160"] = "6101006", ["6170"] = "6101007", ["6180"] = "6101008",
            ["6190"] = "6101099",
            ["6200"] = "6102", ["6210"] = "6102001", ["6220"] = "6102002", ["6230"] = "6102003",
            ["6240"] = "6102004", ["6290"] = "6102099",
            ["6300"] = "6103", ["6310"] = "6103001", ["6320"] = "6103002", ["6330"] = "6103003",
            ["6400"] = "6104", ["6410"] = "6104001", ["6420"] = "6104002", ["6490"] = "6104099",

            // Tax.
            ["7000"] = "7", ["7100"] = "71", ["7110"] = "7101001", ["7120"] = "7101002",
        };

    /// <summary>The chart in its earlier four-digit numbering.</summary>
    public static IReadOnlyList<StandardAccount> Chart2026 { get; } =
    [
        // ------------------------------------------------------------
        // 1. ASSETS
        // ------------------------------------------------------------
        G("1000", "Assets", Domain.Enums.AccountType.Asset),

        G("1100", "Current Assets", Domain.Enums.AccountType.Asset, parent: "1000"),

            G("1110", "Cash and Cash Equivalents", Domain.Enums.AccountType.Asset, parent: "1100"),
                G("1111", "Cash in Hand", Domain.Enums.AccountType.Asset, parent: "1110"),
                    A("11111", "Main Cash", Domain.Enums.AccountType.Asset, parent: "1111"),
                    A("11112", "Petty Cash", Domain.Enums.AccountType.Asset, parent: "1111"),

                G("1112", "Bank Accounts", Domain.Enums.AccountType.Asset, parent: "1110"),
                    A("11121", "Main Bank Account", Domain.Enums.AccountType.Asset, parent: "1112"),

            G("1120", "Trade and Other Receivables", Domain.Enums.AccountType.Asset, parent: "1100"),
                A("1121", "Trade Debtors (Customers)", Domain.Enums.AccountType.Asset, parent: "1120"),
                A("1122", "Due from Collectors", Domain.Enums.AccountType.Asset, parent: "1120"),
                A("1123", "Other Receivables", Domain.Enums.AccountType.Asset, parent: "1120"),

            G("1130", "Inventory", Domain.Enums.AccountType.Asset, parent: "1100"),
                A("1131", "Stock in Trade", Domain.Enums.AccountType.Asset, parent: "1130"),

            G("1140", "Advances, Deposits and Prepayments", Domain.Enums.AccountType.Asset, parent: "1100"),
                A("1141", "Advances to Suppliers", Domain.Enums.AccountType.Asset, parent: "1140"),
                A("1142", "Advances to Staff", Domain.Enums.AccountType.Asset, parent: "1140"),
                A("1143", "Security Deposits", Domain.Enums.AccountType.Asset, parent: "1140"),
                A("1144", "Prepaid Expenses", Domain.Enums.AccountType.Asset, parent: "1140"),
                A("1149", "Other Advances and Prepayments", Domain.Enums.AccountType.Asset, parent: "1140"),

            G("1150", "Tax Recoverable", Domain.Enums.AccountType.Asset, parent: "1100"),
                A("1151", "Sales Tax Input (Recoverable)", Domain.Enums.AccountType.Asset, parent: "1150"),
                A("1152", "Income Tax Deducted at Source", Domain.Enums.AccountType.Asset, parent: "1150"),
                A("1153", "Advance Income Tax Paid", Domain.Enums.AccountType.Asset, parent: "1150"),

            A("1160", "Short-term Investments", Domain.Enums.AccountType.Asset, parent: "1100"),

        G("1200", "Non-Current Assets", Domain.Enums.AccountType.Asset, parent: "1000"),

            G("1210", "Property, Plant and Equipment", Domain.Enums.AccountType.Asset, parent: "1200"),
                A("1211", "Land and Buildings", Domain.Enums.AccountType.Asset, parent: "1210"),
                A("1212", "Machinery and Equipment", Domain.Enums.AccountType.Asset, parent: "1210"),
                A("1213", "Furniture and Fixtures", Domain.Enums.AccountType.Asset, parent: "1210"),
                A("1214", "Vehicles", Domain.Enums.AccountType.Asset, parent: "1210"),
                A("1215", "Computers and IT Equipment", Domain.Enums.AccountType.Asset, parent: "1210"),
                A("1219", "Accumulated Depreciation", Domain.Enums.AccountType.ContraAsset, parent: "1210"),
            A("1220", "Intangible Assets", Domain.Enums.AccountType.Asset, parent: "1200"),
            A("1230", "Long-term Investments", Domain.Enums.AccountType.Asset, parent: "1200"),
            A("1240", "Long-term Deposits", Domain.Enums.AccountType.Asset, parent: "1200"),

        // ------------------------------------------------------------
        // 2. LIABILITIES
        // ------------------------------------------------------------
        G("2000", "Liabilities", Domain.Enums.AccountType.Liability),

        G("2100", "Current Liabilities", Domain.Enums.AccountType.Liability, parent: "2000"),

            G("2110", "Trade and Other Payables", Domain.Enums.AccountType.Liability, parent: "2100"),
                A("2111", "Trade Creditors (Suppliers)", Domain.Enums.AccountType.Liability, parent: "2110"),
                A("2112", "Accrued Expenses", Domain.Enums.AccountType.Liability, parent: "2110"),
                A("2113", "Salaries Payable", Domain.Enums.AccountType.Liability, parent: "2110"),
                A("2114", "Other Payables", Domain.Enums.AccountType.Liability, parent: "2110"),
                A("2115", "Goods Received Not Yet Billed", Domain.Enums.AccountType.Liability, parent: "2110"),

            G("2120", "Taxes Payable", Domain.Enums.AccountType.Liability, parent: "2100"),
                A("2121", "Sales Tax Payable (Output)", Domain.Enums.AccountType.Liability, parent: "2120"),
                A("2122", "Further Tax Payable", Domain.Enums.AccountType.Liability, parent: "2120"),
                A("2123", "FED Payable", Domain.Enums.AccountType.Liability, parent: "2120"),
                A("2124", "Advance Income Tax Collected (236G/236H)", Domain.Enums.AccountType.Liability, parent: "2120"),
                G("2127", "WHT Payable", Domain.Enums.AccountType.Liability, parent: "2120"),
                    A("2125", "WHT Payable (no section)", Domain.Enums.AccountType.Liability, parent: "2127"),
                A("2126", "Income Tax Payable", Domain.Enums.AccountType.Liability, parent: "2120"),

            G("2130", "Short-term Borrowings", Domain.Enums.AccountType.Liability, parent: "2100"),
                A("2131", "Short-term Loans", Domain.Enums.AccountType.Liability, parent: "2130"),
                A("2132", "Running Finance (Overdraft)", Domain.Enums.AccountType.Liability, parent: "2130"),

            A("2140", "Customer Advances / Unearned Revenue", Domain.Enums.AccountType.Liability, parent: "2100"),

        G("2200", "Non-Current Liabilities", Domain.Enums.AccountType.Liability, parent: "2000"),
            A("2210", "Long-term Loans", Domain.Enums.AccountType.Liability, parent: "2200"),
            A("2220", "Deferred Tax Liability", Domain.Enums.AccountType.Liability, parent: "2200"),

        // ------------------------------------------------------------
        // 3. EQUITY
        // ------------------------------------------------------------
        G("3000", "Equity", Domain.Enums.AccountType.Equity),

        G("3100", "Owner's Equity", Domain.Enums.AccountType.Equity, parent: "3000"),
            A("3110", "Share Capital / Owner's Capital", Domain.Enums.AccountType.Equity, parent: "3100"),
            A("3120", "Reserves", Domain.Enums.AccountType.Equity, parent: "3100"),
            A("3130", "Retained Earnings", Domain.Enums.AccountType.Equity, parent: "3100"),
            A("3140", "Drawings / Dividends", Domain.Enums.AccountType.Equity, parent: "3100"),
            A("3150", "Opening Balance Equity", Domain.Enums.AccountType.Equity, parent: "3100"),

        // ------------------------------------------------------------
        // 4. REVENUE
        // ------------------------------------------------------------
        G("4000", "Revenue", Domain.Enums.AccountType.Revenue),

        G("4100", "Operating Revenue", Domain.Enums.AccountType.Revenue, parent: "4000"),
            A("4110", "Sales", Domain.Enums.AccountType.Revenue, parent: "4100"),
            A("4120", "Service Income", Domain.Enums.AccountType.Revenue, parent: "4100"),
            A("4190", "Sales Returns", Domain.Enums.AccountType.ContraRevenue, parent: "4100"),

        G("4200", "Other Income", Domain.Enums.AccountType.Revenue, parent: "4000"),
            A("4210", "Interest Income", Domain.Enums.AccountType.Revenue, parent: "4200"),
            A("4220", "Gain on Disposal of Assets", Domain.Enums.AccountType.Revenue, parent: "4200"),
            A("4230", "Discount Received", Domain.Enums.AccountType.Revenue, parent: "4200"),
            A("4240", "Miscellaneous Income", Domain.Enums.AccountType.Revenue, parent: "4200"),
            A("4290", "Exchange Gain", Domain.Enums.AccountType.Revenue, parent: "4200"),

        // ------------------------------------------------------------
        // 5. COST OF SALES
        // ------------------------------------------------------------
        G("5000", "Cost of Sales", Domain.Enums.AccountType.Expense),

        G("5100", "Cost of Goods Sold", Domain.Enums.AccountType.Expense, parent: "5000"),
            A("5110", "Opening Inventory", Domain.Enums.AccountType.Expense, parent: "5100"),
            A("5120", "Purchases", Domain.Enums.AccountType.Expense, parent: "5100"),
            A("5130", "Purchase Returns", Domain.Enums.AccountType.ContraCost, parent: "5100"),
            A("5140", "Freight Inward / Carriage", Domain.Enums.AccountType.Expense, parent: "5100"),
            A("5150", "Cost of Stock Sold", Domain.Enums.AccountType.Expense, parent: "5100"),

        // ------------------------------------------------------------
        // 6. EXPENSES
        // ------------------------------------------------------------
        G("6000", "Operating Expenses", Domain.Enums.AccountType.Expense),

        G("6100", "Administrative Expenses", Domain.Enums.AccountType.Expense, parent: "6000"),
            A("6110", "Salaries and Wages", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6120", "Rent", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6130", "Utilities", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6140", "Office Supplies", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6150", "Telephone and Internet", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6160", "Repairs and Maintenance", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6170", "Legal and Professional Fees", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6180", "Travelling and Conveyance", Domain.Enums.AccountType.Expense, parent: "6100"),
            A("6190", "Miscellaneous Expenses", Domain.Enums.AccountType.Expense, parent: "6100"),

        G("6200", "Selling and Distribution Expenses", Domain.Enums.AccountType.Expense, parent: "6000"),
            A("6210", "Freight Outward / Delivery", Domain.Enums.AccountType.Expense, parent: "6200"),
            A("6220", "Advertising and Promotion", Domain.Enums.AccountType.Expense, parent: "6200"),
            A("6230", "Sales Commission", Domain.Enums.AccountType.Expense, parent: "6200"),
            A("6240", "Discount Allowed", Domain.Enums.AccountType.Expense, parent: "6200"),
            A("6290", "Other Selling Expenses", Domain.Enums.AccountType.Expense, parent: "6200"),

        G("6300", "Depreciation and Amortization", Domain.Enums.AccountType.Expense, parent: "6000"),
            A("6310", "Depreciation", Domain.Enums.AccountType.Expense, parent: "6300"),
            A("6320", "Amortization", Domain.Enums.AccountType.Expense, parent: "6300"),
            A("6330", "Loss on Disposal of Assets", Domain.Enums.AccountType.Expense, parent: "6300"),

        G("6400", "Finance Costs", Domain.Enums.AccountType.Expense, parent: "6000"),
            A("6410", "Interest Expense", Domain.Enums.AccountType.Expense, parent: "6400"),
            A("6420", "Bank Charges", Domain.Enums.AccountType.Expense, parent: "6400"),
            A("6490", "Exchange Loss", Domain.Enums.AccountType.Expense, parent: "6400"),

        G("7000", "Tax", Domain.Enums.AccountType.Expense),

        G("7100", "Income Tax", Domain.Enums.AccountType.Expense, parent: "7000"),
            A("7110", "Current Income Tax", Domain.Enums.AccountType.Expense, parent: "7100"),
            A("7120", "Deferred Tax", Domain.Enums.AccountType.Expense, parent: "7100"),
    ];

    /// <summary>
    /// Moves into <see cref="Chart2026"/>: the code an account had before, the
    /// code it has in that chart, and its name.
    /// </summary>
    public static IReadOnlyList<(string OldCode, string NewCode, string Name)> Redraft2026 { get; } =
    [
        ("1120", "1121", "Debtors"),
        ("1160", "1122", "Due from Collectors"),
        ("1130", "1131", "Inventory"),
        ("1140", "1149", "Advances and Prepayments"),
        ("1145", "1151", "Sales Tax Input (Recoverable)"),
        ("1146", "1152", "Income Tax Deducted at Source"),
        ("1150", "1160", "Short-term Investments"),
        ("2110", "2111", "Creditors"),
        ("2120", "2112", "Accrued Expenses"),
        ("2130", "2121", "Sales Tax Payable (Output)"),
        ("2140", "2131", "Short-term Loans"),
        ("2150", "2140", "Unearned Revenue"),
        ("2160", "2122", "Further Tax Payable"),
        ("2170", "2123", "FED Payable"),
        ("2180", "2124", "Advance Income Tax Collected (236G/236H)"),
        ("2190", "2125", "Withholding Tax Payable"),
        ("3100", "3110", "Share Capital / Owner's Capital"),
        ("3200", "3120", "Reserves"),
        ("3300", "3130", "Retained Earnings"),
        ("3400", "3140", "Drawings / Dividends"),
        ("3500", "3150", "Opening Balance Equity"),
        ("5100", "5110", "Opening Inventory"),
        ("5200", "5120", "Purchases"),
        ("5210", "5130", "Purchase Returns"),
        ("5300", "5150", "Direct Costs"),
        ("6200", "6290", "Selling and Distribution Expenses"),
        ("6300", "6310", "Depreciation and Amortization"),
        ("7100", "7110", "Income Tax Expense"),
    ];

    /// <summary>
    /// Codes of the original chart (see <see cref="OldNames"/>) → the code in
    /// <see cref="Chart2026"/> that took over each account.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MovedFrom { get; } =
        new Dictionary<string, string>
        {
            ["1000"] = "11111",
            ["1010"] = "11121",
            ["1100"] = "1121",
            ["1150"] = "1122",
            ["1200"] = "1131",
            ["2000"] = "2111",
            ["2100"] = "2121",
            ["3000"] = "3110",
            ["4000"] = "4110",
            ["5000"] = "5150",
            ["5100"] = "5120",
        };

    /// <summary>
    /// The names the original chart gave these codes; <see cref="Chart2026"/>
    /// reuses the same codes for other accounts.
    /// </summary>
    public static IReadOnlyDictionary<string, string> OldNames { get; } =
        new Dictionary<string, string>
        {
            ["1000"] = "Cash",
            ["1010"] = "Bank",
            ["1100"] = "Accounts Receivable",
            ["1150"] = "Due from Collectors",
            ["1200"] = "Inventory",
            ["2000"] = "Accounts Payable",
            ["2100"] = "Tax Payable",
            ["3000"] = "Owner's Equity",
            ["4000"] = "Sales Revenue",
            ["5000"] = "Cost of Goods Sold",
            ["5100"] = "Purchases",
        };

    /// <summary>
    /// Accounts that became groups in <see cref="Chart2026"/>: the group's code,
    /// and the code and name of the account created under it.
    /// </summary>
    public static IReadOnlyList<(string NewControlCode, string Code, string Name)> SplitIntoGroups { get; } =
    [
        ("1111", "11111", "Cash in Hand"),
        ("1112", "11121", "Bank Accounts"),
    ];

    /// <summary>
    /// Name-only aliases for semantic continuity. They do not choose new codes,
    /// move numeric ranges, or merge accounts.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name)> RenamedFrom { get; } =
    [
        ("1121", "Accounts Receivable"),
        ("1121", "Debtors"),
        ("1120", "Receivables"),
        ("2111", "Accounts Payable"),
        ("2111", "Creditors"),
        ("2110", "Payables"),
        ("2121", "Taxes Payable"),
        ("2125", "Withholding Tax Payable"),
        ("5150", "Direct Costs"),
    ];
}
