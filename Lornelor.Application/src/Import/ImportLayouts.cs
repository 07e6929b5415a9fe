/*
 * Holds the fixed, per-kind description of every spreadsheet import: a title, a one-line
 * description, the column definitions (key, heading, required flag, help, example and alternative
 * headings) and the notes shown with the template. Each lookup is a switch on ImportKind. A kind
 * missing from a switch falls back to its enum name, an empty description, no columns or only the
 * four general notes. Normalize reduces a label to lower-case letters, digits and %. All lists the
 * ten kinds in menu order. ComputedKeys names the eighteen sales-invoice columns that are worked
 * out or locked.
 */
namespace Lornelor.Application.Features.Import;

/// <summary>
/// The column layouts of the import templates (what's on each Excel template,
/// and what each column means), per import kind.
/// </summary>
public static class ImportLayouts
{
    /// <summary>
    /// Kinds imported all together: the whole file is checked first and not
    /// saved at all if any row is wrong.
    /// </summary>
    public static bool IsAllOrNothing(ImportKind kind)
        => kind == ImportKind.SalesInvoices || kind == ImportKind.PurchaseInvoices;

    /// <summary>The import kind's title.</summary>
    public static string Title(ImportKind kind) => kind switch
    {
        ImportKind.ChartOfAccounts => "Chart of Accounts",
        ImportKind.OpeningBalances => "Opening Balances",
        ImportKind.Customers => "Customers",
        ImportKind.Suppliers => "Suppliers",
        ImportKind.Products => "Products",
        ImportKind.SalesInvoices => "Sales Invoices",
        ImportKind.JournalVouchers => "Journal Vouchers (JV)",
        ImportKind.CashVouchers => "Receipts & Payments (RV / PV)",
        ImportKind.PurchaseInvoices => "Purchases (Bills)",
        ImportKind.Transfers => "Contra / Transfers",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Returns a one-sentence summary of what a kind's template imports. Unlike Title, which falls
    /// back to the enum name, a kind not listed here gets an empty string. The Sales Invoices and
    /// Purchases texts repeat the whole-file rule that IsAllOrNothing returns true for, for the
    /// same two kinds. If one of those changes without the other, the shown text and the returned
    /// flag no longer agree.
    /// </summary>
    public static string Description(ImportKind kind) => kind switch
    {
        ImportKind.ChartOfAccounts =>
            "Groups and accounts, with the group each goes under and an optional opening balance.",
        ImportKind.OpeningBalances =>
            "Opening balances of accounts already in the chart (cash, bank, assets, loans, capital …).",
        ImportKind.Customers =>
            "Customers with contact and tax details and what each owed at the start.",
        ImportKind.Suppliers =>
            "Suppliers (vendors) with contact and tax details and what you owed each at the start.",
        ImportKind.Products =>
            "Products with prices, unit, category, brand, sales tax and opening stock.",
        ImportKind.SalesInvoices =>
            "Sales invoices, one row per item, for customers and products already in LORNELOR. Imported only when the whole file is correct.",
        ImportKind.JournalVouchers =>
            "Journal vouchers, one row per line: rows with the same Voucher No make one voucher, which must balance.",
        ImportKind.CashVouchers =>
            "Receipt and payment vouchers, one row each: received from / paid to a customer, supplier or account, through cash or a bank.",
        ImportKind.PurchaseInvoices =>
            "Suppliers' bills, one row per item, for suppliers and products already in LORNELOR. Imported only when the whole file is correct.",
        ImportKind.Transfers =>
            "Money moved between your own cash and bank accounts, one row each: cash deposited, cash drawn, bank to bank.",
        _ => string.Empty,
    };

    /// <summary>The optional Dr/Cr column for an opening balance.</summary>
    private static ImportColumn DrCr(string normal, string example = "") => new(
        Key: "drcr", Heading: "Dr/Cr", Required: false,
        Help: $"Dr or Cr for the opening balance. Empty means {normal}. A minus amount means the other side.",
        Example: example,
        Aliases: ["Dr Cr", "Balance Type", "Type of Balance", "Side"]);

    /// <summary>
    /// Builds a fresh array of column definitions for a kind on every call. Each entry passes, in
    /// order, the key, the heading, whether it is required, help text, an example value and
    /// alternative headings. Normalize keeps "Tax %" as "tax%" and "Tax % Override" as
    /// "tax%override", so those two labels stay apart. Three kinds end with the shared Opening
    /// column and a DrCr column. There, DrCr("Cr (you owe the supplier)", "Cr") gives help reading
    /// "Empty means Cr (you owe the supplier)." The sales-invoice columns from hscode to salesatl
    /// are exactly the ComputedKeys set. An unknown kind gets an empty list.
    /// </summary>
    public static IReadOnlyList<ImportColumn> Columns(ImportKind kind) => kind switch
    {
        ImportKind.ChartOfAccounts => new[]
        {
            new ImportColumn("code", "Code", false,
                "The account's code. Leave empty and LORNELOR gives the next free code in its group.", "6101010",
                ["Account Code", "Group Code", "A/C Code"]),
            new ImportColumn("name", "Name", true,
                "The group's or account's name.", "Generator Fuel",
                ["Account Name", "Group Name", "Account", "Title", "A/C Name"]),
            new ImportColumn("under", "Under Group", true,
                "The group it goes under: its name or code (e.g. Administrative Expenses or 6100). It can be a group listed higher up in this file.", "Administrative Expenses",
                ["Parent Group", "Group", "Under", "Parent", "Parent Group Name"]),
            new ImportColumn("kind", "Group or Account", false,
                "Group (holds other accounts) or Account (takes entries). Empty means Account.", "Account",
                ["Type", "Is Group", "Kind", "Group/Account"]),
            new ImportColumn("alias", "Alias", false,
                "A short name to search by.", "Fuel", ["Short Name"]),
            Opening,
            DrCr("the account's normal side", "Dr"),
        },
        ImportKind.OpeningBalances => new[]
        {
            new ImportColumn("account", "Account", true,
                "The account's code or name, as in the chart of accounts.", "1101001",
                ["Account Code", "Account Name", "Code", "Name", "A/C"]),
            new ImportColumn("debit", "Debit", false,
                "Opening debit (assets, expenses). Use Debit / Credit, or Amount with Dr/Cr.", "25000",
                ["Dr Amount", "Debit Amount"]),
            new ImportColumn("credit", "Credit", false,
                "Opening credit (liabilities, capital, income).", "", ["Cr Amount", "Credit Amount"]),
            new ImportColumn("amount", "Amount", false,
                "Instead of Debit / Credit: the amount, with Dr or Cr in the next column.", "",
                ["Opening Balance", "Balance", "Opening"]),
            DrCr("the account's normal side"),
        },
        ImportKind.Customers => new[]
        {
            new ImportColumn("code", "Code", false,
                "The customer's code. Leave empty and LORNELOR gives the next one (CUST-0001 …).", "CUST-0101",
                ["Customer Code", "Party Code"]),
            new ImportColumn("name", "Name", true,
                "The customer's name.", "Ali Traders",
                ["Customer Name", "Customer", "Party Name", "Party", "Account Name"]),
            new ImportColumn("phone", "Phone", false,
                "Phone or mobile number.", "0300 1234567",
                ["Mobile", "Phone No", "Contact", "Cell", "Tel No"]),
            new ImportColumn("email", "Email", false,
                "Email address, e.g. ali@example.com.", "ali@example.com", ["E-mail", "Email Address"]),
            new ImportColumn("address", "Address", false,
                "Address.", "Shop 4, Main Bazar", ["Address Line"]),
            new ImportColumn("city", "City", false,
                "City.", "Lahore", ["Town"]),
            new ImportColumn("ntn", "NTN", false,
                "NTN used for FBR invoices: 7 or 8 digits (1234567-8), or a 13-digit CNIC.", "1234567-8",
                ["NTN/CNIC", "NTN No", "Tax No"]),
            new ImportColumn("cnic", "CNIC", false,
                "CNIC, for an unregistered buyer: 13 digits, dashes allowed.", "35202-1234567-1",
                ["CNIC No"]),
            new ImportColumn("strn", "STRN", false,
                "Sales tax registration number: 13 digits.", "3277876123456",
                ["Sales Tax Registration No", "GST No", "STR No"]),
            new ImportColumn("registration", "Registration", false,
                "Registered, Unregistered or End Consumer. Empty: Registered when an STRN or NTN is given, Unregistered when not (an unregistered buyer pays further tax).", "Registered",
                ["Registration Type", "Buyer Type", "Sales Tax Status"]),
            new ImportColumn("creditlimit", "Credit Limit", false,
                "Most this customer may owe. Empty or 0 means no limit.", "100000", ["Limit"]),
            Opening,
            DrCr("Dr (the customer owes you)", "Dr"),
        },
        ImportKind.Suppliers => new[]
        {
            new ImportColumn("code", "Code", false,
                "The supplier's code. Leave empty and LORNELOR gives the next one (SUP-0001 …).", "SUP-0101",
                ["Supplier Code", "Vendor Code", "Party Code"]),
            new ImportColumn("name", "Name", true,
                "The supplier's name.", "Best Supplies",
                ["Supplier Name", "Supplier", "Vendor Name", "Vendor", "Party Name", "Party", "Account Name"]),
            new ImportColumn("phone", "Phone", false,
                "Phone or mobile number.", "0321 7654321",
                ["Mobile", "Phone No", "Contact", "Cell", "Tel No"]),
            new ImportColumn("email", "Email", false,
                "Email address, e.g. accounts@supplier.com.", "", ["E-mail", "Email Address"]),
            new ImportColumn("address", "Address", false,
                "Address.", "", ["Address Line"]),
            new ImportColumn("city", "City", false,
                "City.", "Karachi", ["Town"]),
            new ImportColumn("ntn", "NTN", false,
                "NTN: 7 or 8 digits (1234567-8), or a 13-digit CNIC.", "",
                ["NTN/CNIC", "NTN No", "Tax No"]),
            new ImportColumn("cnic", "CNIC", false,
                "CNIC: 13 digits, dashes allowed.", "", ["CNIC No"]),
            new ImportColumn("strn", "STRN", false,
                "Sales tax registration number: 13 digits.", "",
                ["Sales Tax Registration No", "GST No", "STR No"]),
            new ImportColumn("creditlimit", "Credit Limit", false,
                "Credit the supplier gives you. Empty or 0 means none set.", "", ["Limit"]),
            Opening,
            DrCr("Cr (you owe the supplier)", "Cr"),
        },
        ImportKind.Products => new[]
        {
            new ImportColumn("code", "Code", false,
                "The product's code. Leave empty and LORNELOR gives the next one (P-0001 …).", "P-0101",
                ["Item Code", "Product Code", "SKU"]),
            new ImportColumn("name", "Name", true,
                "The product's name.", "Basmati Rice 5kg",
                ["Item Name", "Product Name", "Product", "Item", "Description"]),
            new ImportColumn("barcode", "Barcode", false,
                "Barcode, if it has one.", "8964000123456", ["Bar Code", "EAN"]),
            new ImportColumn("category", "Category", false,
                "A category already in Lists › Categories.", "Grocery", ["Item Group", "Product Group"]),
            new ImportColumn("brand", "Brand", false,
                "A brand already in Lists › Brands.", "", ["Company", "Make"]),
            new ImportColumn("unit", "Unit", false,
                "Unit of measure: PCS, one of FBR's units (KG, Bag, Liter …) or one in Items › Units. Empty means PCS.", "BAG",
                ["UOM", "Unit of Measure", "Units"]),
            new ImportColumn("saleprice", "Sale Price", false,
                "Selling price (before sales tax).", "1500",
                ["Sale Rate", "Price", "Rate", "Selling Price", "MRP"]),
            new ImportColumn("costprice", "Cost Price", false,
                "Purchase / cost price.", "1250",
                ["Purchase Price", "Cost", "Purchase Rate", "Cost Rate"]),
            new ImportColumn("taxrate", "Sales Tax %", false,
                "Sales tax rate, e.g. 18. Empty: the sale type's rate (18% for standard rate). Write Exempt for exempt goods.", "18", ["Tax %", "Tax Rate", "GST %", "Sales Tax"]),
            new ImportColumn("saletype", "Sale Type", false,
                "FBR sale type (scenario) for digital invoices: pick from the list, or write its code, e.g. SN001 standard rate, SN005 reduced rate, SN006 exempt goods, SN007 zero rated, SN008 3rd Schedule. Empty: worked out from the Sales Tax % (Exempt is SN006, 0% is SN007, a reduced rate is SN005, otherwise SN001).",
                "SN001", ["Scenario", "FBR Scenario", "FBR Sale Type"]),
            new ImportColumn("hscode", "HS Code", false,
                "FBR HS code, like 1006.3000 (4 digits, a dot, 4 digits).", "1006.3000", ["HS", "PCT Code"]),
            new ImportColumn("openingqty", "Opening Qty", false,
                "Stock in hand at the start. Only for new products.", "40",
                ["Opening Stock", "Opening Quantity", "Stock", "Qty"]),
            new ImportColumn("openingrate", "Opening Rate", false,
                "Cost of one unit of the opening stock. Empty means the cost price.", "1250",
                ["Opening Cost", "Stock Rate", "Opening Value Rate"]),
            new ImportColumn("warehouse", "Warehouse", false,
                "Warehouse for the opening stock. Empty means the first warehouse.", "", ["Godown", "Store", "Location"]),
        },
        ImportKind.SalesInvoices => new[]
        {
            new ImportColumn("invoice", "Invoice No", true,
                "Your number for the invoice (1, 2, 3 … or your old system's). Rows with the same number make one invoice; LORNELOR gives it its own invoice number and keeps this one on it (Imported from Excel: …), so it can be searched and isn't imported twice for the same customer.", "1",
                ["Invoice", "Invoice #", "Bill No", "Ref", "Reference"]),
            new ImportColumn("date", "Date", true,
                "The invoice date, e.g. 18/10/2026.", "18/10/2026", ["Invoice Date", "Bill Date"]),
            new ImportColumn("customer", "Customer", true,
                "Pick from the list: only customers already in LORNELOR.", "",
                ["Customer Name", "Party", "Buyer"]),
            new ImportColumn("product", "Product", true,
                "Pick from the list: only products already in LORNELOR.", "",
                ["Item", "Product Name", "Item Name"]),
            new ImportColumn("qty", "Quantity", true,
                "How many, in the product's unit (the FBR quantity).", "10",
                ["Qty", "QTY"]),
            new ImportColumn("rate", "Rate", false,
                "Price of one, before sales tax. Empty means the product's sale price.", "",
                ["Price", "Unit Price", "Sale Rate"]),
            new ImportColumn("scheme", "Scheme", false,
                "Trade scheme (discount) per unit. Empty means none.", "",
                ["Discount", "Scheme Rate"]),
            new ImportColumn("qty2", "Qty 2", false,
                "The quantity FBR gets, in UOM (FBR) (e.g. 120 KG for 10 cartons), when QTY 2 is switched on. Empty: worked out from the item's converter.", "",
                ["Pack Qty"]),
            new ImportColumn("uom2", "UOM (FBR)", false,
                "The unit FBR gets for Qty 2 (one of FBR's units: KG, Liter, Pieces …). Empty: the item's UOM (FBR).", "",
                ["UOM 2", "Pack Unit"]),
            new ImportColumn("due", "Due Date", false,
                "When it must be paid. Empty means 30 days after the date.", "", ["Due"]),
            new ImportColumn("saveas", "Save as", false,
                "Draft (default) to check and confirm in LORNELOR; Confirmed to post straight away (stock and accounts); Confirmed + FBR to post it and send it to FBR digital invoicing too.", "Draft",
                ["Status"]),
            new ImportColumn("taxoverride", "Sales Tax % Override", false,
                "Only when this line's sales tax differs from the item's (an exempt sale, a reduced rate): a percentage like 0, 5 or 18, or Exempt. Empty: the item's rate. Not for Confirmed + FBR.", "",
                ["Tax % Override", "Own Sales Tax %", "Line Sales Tax %", "Override Tax %"]),
            new ImportColumn("hscode", "HS Code", false,
                "From the item in LORNELOR (locked). To change it, change the item in LORNELOR and download a new template.", "",
                ["HS"]),
            new ImportColumn("saletype", "Sale Type", false,
                "The item's FBR sale type (scenario), from LORNELOR (locked).", "",
                ["Scenario", "FBR Scenario"]),
            new ImportColumn("taxrate", "Sales Tax %", false,
                "The item's sales tax rate, set by its sale type in LORNELOR, or the Sales Tax % Override when given (locked).", "",
                ["Tax %", "Tax Rate", "GST %"]),
            new ImportColumn("value", "Value excl. Tax", false,
                "Quantity × rate, less the scheme (worked out).", "", ["Value", "Amount"]),
            new ImportColumn("salestax", "Sales Tax", false,
                "Sales tax on the value (3rd Schedule goods: on the retail price) (worked out).", "", ["GST"]),
            new ImportColumn("furtherpct", "Further Tax %", false,
                "4% for a buyer not on FBR's sales tax ATL, 0 otherwise (worked out from the customer; LORNELOR checks FBR again on upload).", "", ["Further %"]),
            new ImportColumn("further", "Further Tax", false,
                "Further tax on the value; none on 3rd Schedule goods (worked out).", "", []),
            new ImportColumn("advancepct", "Advance Tax %", false,
                "Advance tax u/s 236G / 236H from the customer's section, at the income tax ATL or non-ATL rate (worked out; LORNELOR checks again on upload).", "",
                ["Advance %"]),
            new ImportColumn("advance", "Advance Tax", false,
                "Advance tax on the value with sales tax and further tax (worked out).", "", ["236G", "236H"]),
            new ImportColumn("total", "Line Total", false,
                "Value + sales tax + further tax + advance tax (worked out).", "", ["Total"]),
            new ImportColumn("fbruom", "FBR UOM", false,
                "The unit FBR gets for the item (its UOM (FBR), else its UOM (Accounts)), from LORNELOR (locked).", "",
                ["UOM FBR"]),
            new ImportColumn("sro", "SRO Schedule", false,
                "The item's SRO / schedule (reduced-rate or exempt goods), from LORNELOR (locked).", "",
                ["SRO"]),
            new ImportColumn("sroitem", "SRO Item No", false,
                "The item's serial number in that schedule, from LORNELOR (locked).", "",
                ["SRO Item"]),
            new ImportColumn("retail", "Retail Price", false,
                "Printed retail price (3rd Schedule goods), from LORNELOR (locked).", "", ["MRP"]),
            new ImportColumn("buyerntn", "Buyer NTN / CNIC", false,
                "The customer's NTN or CNIC as FBR gets it, from LORNELOR (locked).", "",
                ["Buyer NTN"]),
            new ImportColumn("buyerprovince", "Buyer Province", false,
                "The customer's province, from LORNELOR (locked).", "",
                ["Province"]),
            new ImportColumn("buyerreg", "Buyer Registration", false,
                "Registered, Unregistered or end consumer, from LORNELOR (locked).", "",
                ["Registration"]),
            new ImportColumn("salesatl", "Sales Tax ATL", false,
                "Whether the customer is on FBR's sales tax Active Taxpayer List (checked with FBR when the template was downloaded).", "",
                ["ATL"]),
        },
        ImportKind.JournalVouchers => new[]
        {
            new ImportColumn("voucher", "Voucher No", true,
                "Rows with the same number make one voucher. When JV numbering is typed (Voucher Configuration), this is its number; otherwise LORNELOR numbers it.", "1",
                ["Voucher", "JV No", "Voucher #", "Entry No"]),
            new ImportColumn("date", "Date", true,
                "The voucher's date, e.g. 18/10/2026. The same on every row of a voucher.", "18/10/2026",
                ["Voucher Date", "Entry Date"]),
            new ImportColumn("account", "Account Code", false,
                "The account's code (pick from the list). Fill the code or the name: the template shows the other. For a line on a customer or supplier, leave it empty and fill in Party Code.", "6101003",
                ["Account", "A/C", "Ledger", "Code", "A/C Code"]),
            new ImportColumn("accountname", "Account Name", false,
                "The account's name (pick from the list), instead of or as well as the code.", "",
                ["A/C Name", "Ledger Name", "Head", "Account Head"]),
            new ImportColumn("partycode", "Party Code", false,
                "For a line on a customer's or supplier's account (a set-off, a bounced cheque, tax withheld from a supplier, an adjustment): their code (pick from the list), instead of the account. Fill the code or the name.", "",
                ["Customer Code", "Supplier Code", "Party"]),
            new ImportColumn("partyname", "Party Name", false,
                "The customer's or supplier's name, instead of or as well as Party Code.", "",
                ["Customer Name", "Supplier Name", "Customer", "Supplier"]),
            new ImportColumn("debit", "Debit", false,
                "Debit amount of this line.", "1500",
                ["Dr", "Dr Amount", "Debit Amount"]),
            new ImportColumn("credit", "Credit", false,
                "Credit amount of this line.", "",
                ["Cr", "Cr Amount", "Credit Amount"]),
            new ImportColumn("linenarration", "Line Narration", false,
                "A note on this line.", "", ["Line Memo", "Particulars", "Description"]),
            new ImportColumn("narration", "Narration", false,
                "The voucher's narration (from its first row).", "Electricity bill",
                ["Memo", "Remarks"]),
            new ImportColumn("reference", "Reference", false,
                "A reference (bill no. …), from the voucher's first row.", "",
                ["Ref", "Ref No"]),
        },
        ImportKind.CashVouchers => new[]
        {
            new ImportColumn("type", "Type", true,
                "RV for money received, PV for money paid.", "RV",
                ["Voucher Type", "Kind", "RV/PV"]),
            new ImportColumn("date", "Date", true,
                "The voucher's date, e.g. 18/10/2026.", "18/10/2026", ["Voucher Date"]),
            new ImportColumn("cashbank", "Cash / Bank Code", true,
                "The cash or bank account it went into or came out of: its code (pick from the list). Fill the code or the name.", "1101001",
                ["Cash / Bank", "Cash/Bank", "Cash Bank", "Bank", "Cash", "Deposit To", "Paid From"]),
            new ImportColumn("cashbankname", "Cash / Bank Name", false,
                "The cash or bank account's name, instead of or as well as the code.", "",
                ["Bank Name", "Cash Account Name"]),
            new ImportColumn("partycode", "Party Code", false,
                "The customer's (RV), supplier's (PV) or account's code (pick from the list). Fill the code or the name.", "",
                ["Customer Code", "Supplier Code", "Account Code"]),
            new ImportColumn("party", "Received From / Paid To", false,
                "A customer (RV) or supplier (PV) name, or any account in the chart (rent, salary, capital …). A supplier on an RV is a refund from them; a customer on a PV is a refund to them (or their cheque returned). Fill the name or the code.",
                "Ali Traders",
                ["Party", "Customer", "Supplier", "Received From", "Paid To", "Account", "Party Name"]),
            new ImportColumn("amount", "Amount", true,
                "The amount.", "25000", ["Amount Rs", "Total"]),
            new ImportColumn("method", "Method", false,
                "Cash, Cheque, Online or Card. Empty means Cash.", "Cash",
                ["Payment Method", "Mode"]),
            new ImportColumn("reference", "Reference", false,
                "Cheque no., transaction ID …", "", ["Ref", "Cheque No", "Chq No"]),
            new ImportColumn("narration", "Narration", false,
                "A note about the voucher.", "", ["Memo", "Remarks", "Description"]),
            new ImportColumn("voucher", "Voucher No", false,
                "Only when RV / PV numbering is typed (Voucher Configuration).", "",
                ["Voucher", "Voucher #"]),
        },
        ImportKind.PurchaseInvoices => new[]
        {
            new ImportColumn("billno", "Bill No", true,
                "The supplier's bill number. Rows with the same supplier and Bill No make one bill; a bill of that supplier with this number already in LORNELOR is skipped.", "B-1045",
                ["Bill", "Bill #", "Supplier Bill No", "Invoice No", "Ref"]),
            new ImportColumn("date", "Date", true,
                "The bill date, e.g. 18/10/2026.", "18/10/2026", ["Bill Date", "Invoice Date"]),
            new ImportColumn("supplier", "Supplier", true,
                "Pick from the list: only suppliers already in LORNELOR (their name or code).", "",
                ["Supplier Name", "Vendor", "Party"]),
            new ImportColumn("product", "Product", true,
                "Pick from the list: only products already in LORNELOR (their name or code).", "",
                ["Item", "Product Name", "Item Name"]),
            new ImportColumn("qty", "Quantity", true,
                "How many, in the product's unit.", "10", ["Qty", "QTY"]),
            new ImportColumn("rate", "Rate", false,
                "Price of one, before sales tax. Empty means the product's cost price.", "",
                ["Price", "Unit Price", "Purchase Rate", "Cost"]),
            new ImportColumn("scheme", "Scheme", false,
                "The supplier's scheme (discount) per unit. Empty means none.", "",
                ["Discount", "Scheme Rate"]),
            new ImportColumn("taxrate", "Sales Tax %", false,
                "The line's sales tax rate, e.g. 18, or Exempt. Empty means the product's rate.", "18",
                ["Tax %", "GST %", "Tax Rate"]),
            new ImportColumn("salestax", "Sales Tax", false,
                "The line's sales tax amount as on the supplier's bill, instead of Sales Tax %.", "",
                ["GST", "Sales Tax Amount", "Tax Amount"]),
            new ImportColumn("furthertax", "Further Tax", false,
                "Further tax on the bill (an amount, from the bill's first row).", "",
                ["Further Tax Amount"]),
            new ImportColumn("advancetax", "Advance Tax", false,
                "Advance income tax the supplier charged (236G / 236H; an amount, from the bill's first row).", "",
                ["236G", "236H", "Advance Tax Amount"]),
            new ImportColumn("due", "Due Date", false,
                "When it must be paid. Empty means as the supplier's terms say.", "",
                ["Due"]),
            new ImportColumn("warehouse", "Warehouse", false,
                "Where the goods went (from the bill's first row). Empty means the first warehouse.", "",
                ["Godown", "Store", "Location"]),
            new ImportColumn("notes", "Notes", false,
                "A note on the bill (from its first row).", "",
                ["Narration", "Remarks", "Memo"]),
        },
        ImportKind.Transfers => new[]
        {
            new ImportColumn("date", "Date", true,
                "The transfer's date, e.g. 18/10/2026.", "18/10/2026", ["Voucher Date"]),
            new ImportColumn("fromcode", "From Code", false,
                "The cash or bank account the money came out of: its code (pick from the list). Fill the code or the name.", "1101001",
                ["From", "From Account", "Paid From", "Credit Account"]),
            new ImportColumn("fromname", "From Name", false,
                "The account it came out of, by name, instead of or as well as the code.", "",
                ["From Account Name"]),
            new ImportColumn("tocode", "To Code", false,
                "The cash or bank account the money went into: its code (pick from the list). Fill the code or the name.", "1102001",
                ["To", "To Account", "Deposit To", "Debit Account"]),
            new ImportColumn("toname", "To Name", false,
                "The account it went into, by name, instead of or as well as the code.", "",
                ["To Account Name"]),
            new ImportColumn("amount", "Amount", true,
                "The amount moved.", "50000", ["Amount Rs", "Total"]),
            new ImportColumn("method", "Method", false,
                "Cash, Cheque or Online. Empty means Cash when cash moved, Online between banks.", "",
                ["Payment Method", "Mode"]),
            new ImportColumn("reference", "Reference", false,
                "Cheque no., deposit slip, transaction ID …", "", ["Ref", "Cheque No", "Chq No"]),
            new ImportColumn("narration", "Narration", false,
                "A note about the transfer.", "", ["Memo", "Remarks", "Description"]),
            new ImportColumn("voucher", "Voucher No", false,
                "Only when transfer voucher numbering is typed (Voucher Configuration).", "",
                ["Voucher", "Voucher #", "TV No"]),
        },
        _ => [],
    };

    /// <summary>
    /// Puts the four general notes first, then appends the notes for the given kind, and returns a
    /// new list on each call. Customers and Suppliers share one note through an or pattern. A value
    /// outside the listed kinds gets only the general four, through Array.Empty. The notes state
    /// rules such as the skip rules for already-imported vouchers and bills, and the all-or-nothing
    /// saving of invoice files. Changing one of those rules in the import means changing the
    /// matching note here.
    /// </summary>
    public static IReadOnlyList<string> Notes(ImportKind kind) => new List<string>
    {
        "Keep the first row as the headings. The column order doesn't matter and extra columns are ignored.",
        "Columns marked * must be filled in. Numbers can have commas (1,250.50).",
        "LORNELOR checks every row before saving anything, and shows any problems with their row numbers.",
        "You can then import only the correct rows, or fix the file and upload it again.",
    }
    .Concat(kind switch
    {
        ImportKind.ChartOfAccounts => new[]
        {
            "List groups before the accounts that go under them, or anywhere in the file: LORNELOR adds groups first.",
            "A row is already in the chart when its code is, or (without a code) a group or account of the same kind has its name. An account may have the same name as a group: it gets its own code.",
            "LORNELOR's standard groups and accounts are already there; add your own under them.",
            "Debtors and Creditors are made up of customers and suppliers: import those with the Customers and Suppliers imports.",
        },
        ImportKind.OpeningBalances => new[]
        {
            "All balances are dated on the opening date chosen on the import screen (usually the day your books start).",
            "An account that already has an opening balance is skipped, or its balance replaced if you choose Update (only the difference is posted).",
            "Debits and credits should balance; any difference goes to Difference in Opening Balances.",
            "Debtors, Creditors and Stock in Trade take their opening balances from the Customers, Suppliers and Products imports.",
        },
        ImportKind.Customers or ImportKind.Suppliers => new[]
        {
            "A row whose code (or, without a code, name) is already in LORNELOR counts as existing: skipped, or updated if you choose so.",
        },
        ImportKind.SalesInvoices => new[]
        {
            "Download a new template whenever you add customers or products: its lists are made from what is in LORNELOR at that moment.",
            "The Check column shows what is wrong on each row as you type: fix every row until it is empty.",
            "LORNELOR imports the file only when every row is correct; otherwise it shows each problem in the file to fix and upload again.",
            "An invoice whose Invoice No was already imported for the same customer is skipped, so after a part of a file went in you can simply import the same file again: only the new invoices are added.",
            "A correct file is saved all together: if one invoice can't be saved, none are.",
            "Invoices come in as Draft unless Save as says Confirmed. Confirmed + FBR also sends each invoice to FBR digital invoicing as it is saved (FBR's invoice number is kept on it); one FBR refuses stays saved and can be posted again from the invoice report.",
            "The sheets are protected (password LORNELOR123): only the cells to fill in are open. HS code, sale type, tax rates and totals come from LORNELOR and are locked; change an item or customer in LORNELOR and download a new template.",
            "On upload LORNELOR checks each customer on FBR's ATLs again. If further tax or advance tax has changed since the template was made, it lists the changes and asks before importing at today's rates.",
        },
        ImportKind.JournalVouchers => new[]
        {
            "Each voucher's debits must equal its credits. A voucher with any wrong row is left out whole.",
            "A voucher already imported (same Voucher No, date and total) is skipped, so after a part of a file went in you can import the same file again: only the new vouchers are added. Another voucher with a number already imported is shown as an error, not skipped.",
            "Also skipped: one still waiting for approval, and one imported before LORNELOR kept this, found by its date, accounts and amounts (and reference, when the file gives one). One with only the same date and total as a voucher in LORNELOR is imported only if you say yes when asked.",
            "Each line is on an account (Account Code / Name) or on a customer or supplier (Party Code / Name). LORNELOR saves a voucher with customer or supplier lines as a debit or credit note, as the Debit / Credit Note screen does: their balance moves and it shows on their statement.",
            "Such a voucher can have one customer or supplier against accounts (Dr supplier, Cr WHT Payable; Dr Purchases and Advance Sales Tax, Cr supplier; Dr customer, Cr bank for a bounced cheque), one customer against one supplier (a set-off), or several customers / suppliers against one account.",
            "Vouchers are saved like ones made on screen: numbered as set in Voucher Configuration, and checked against the cash / bank below-zero rules.",
        },
        ImportKind.CashVouchers => new[]
        {
            "One row is one voucher. A customer's receipt or a supplier's payment is kept on their account (as an advance where nothing is due).",
            "A voucher already imported (same Voucher No, date and amount; without a Voucher No, the same row of the file) is skipped, so after a part of a file went in you can import the same file again: only the new vouchers are added. Another voucher with a number already imported is shown as an error, not skipped.",
            "Also skipped: one still waiting for approval, and one imported before LORNELOR kept this, found by its date, accounts and amounts (and reference, when the file gives one). One with only the same date and total as a voucher in LORNELOR is imported only if you say yes when asked.",
            "Refunds: an RV from a supplier is money they paid back; a PV to a customer is money paid back to them, or their cheque returned by the bank. Their balance goes up by the amount.",
            "Cash / Bank must be a cash in hand or bank account. Moving money between cash and bank is a transfer: use the Contra / Transfers import.",
            "Vouchers are saved like ones made on screen: numbered as set in Voucher Configuration, and checked against the cash / bank below-zero rules.",
        },
        ImportKind.PurchaseInvoices => new[]
        {
            "Download a new template whenever you add suppliers or products: its lists are made from what is in LORNELOR at that moment.",
            "LORNELOR imports the file only when every row is correct; otherwise it shows each problem to fix and upload again. A correct file is saved all together: if one bill can't be saved, none are.",
            "A bill whose supplier already has one with the same Bill No in LORNELOR is skipped, so after a part of a file went in you can import the same file again: only the new bills are added.",
            "Each bill is saved like one made on screen: the goods go into stock, the supplier is owed the total and the sales tax goes to input tax.",
        },
        ImportKind.Transfers => new[]
        {
            "One row is one transfer voucher (contra): From and To must both be cash in hand or bank accounts.",
            "A voucher already imported (same Voucher No, date and amount; without a Voucher No, the same row of the file) is skipped, so after a part of a file went in you can import the same file again: only the new transfers are added. Another transfer with a number already imported is shown as an error, not skipped.",
            "Also skipped: one still waiting for approval, and one imported before LORNELOR kept this, found by its date, accounts and amounts (and reference, when the file gives one). One with only the same date and total as a voucher in LORNELOR is imported only if you say yes when asked.",
            "Vouchers are saved like ones made on screen: numbered as set in Voucher Configuration, and checked against the cash / bank below-zero rules.",
        },
        ImportKind.Products => new[]
        {
            "Categories, brands and warehouses must already be in LORNELOR (Lists › Categories, Brands, Warehouses); their names must match.",
            "Opening stock is added only for new products; use Opening Stock for products already in LORNELOR.",
            "Every product gets an FBR sale type, as one made on the Products screen: the second example row is an exempt item (Sales Tax % Exempt, Sale Type SN006).",
        },
        _ => Array.Empty<string>(),
    })
    .ToList();

    /// Lower-cased letters, digits and %, for matching column labels: "Sales Tax %" is not "Sales Tax".
    public static string Normalize(string text) => new string(
        (text ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '%').ToArray()).ToLowerInvariant();

    /// Every import kind, menu order.
    public static IReadOnlyList<ImportKind> All { get; } = new[]
    {
        ImportKind.ChartOfAccounts, ImportKind.OpeningBalances,
        ImportKind.Customers, ImportKind.Suppliers, ImportKind.Products,
        ImportKind.SalesInvoices, ImportKind.PurchaseInvoices,
        ImportKind.CashVouchers, ImportKind.Transfers, ImportKind.JournalVouchers,
    };

    /// <summary>
    /// The opening-balance column used by the chart of accounts, customer and supplier layouts; one
    /// instance serves all three. In each of those lists it sits just before a DrCr column that
    /// gives the side of the amount. As a static readonly field it is set during the class's static
    /// initialisation, before Columns can read it, so its place below Columns in the file does not
    /// matter. Its aliases Opening and Balance match those of the Opening Balances layout's Amount
    /// column, which does not use this field.
    /// </summary>
    private static readonly ImportColumn Opening = new(
        Key: "opening", Heading: "Opening Balance", Required: false,
        Help: "Balance at the opening date (the date chosen on the import screen). Leave empty for none.",
        Example: "5000",
        Aliases: ["Opening", "Balance", "Op Balance", "Opening Amount"]);

    /// Keys of the worked-out and locked columns on an invoice sheet.
    public static IReadOnlySet<string> ComputedKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "hscode", "saletype", "taxrate", "value", "salestax",
        "furtherpct", "further", "advancepct", "advance", "total",
        "fbruom", "sro", "sroitem", "retail",
        "buyerntn", "buyerprovince", "buyerreg", "salesatl",
    };
}
