/*
 * Holds one boolean per action a user may take, grouped as sales, inventory, purchases, customers
 * and suppliers, accounting, reports and administration. It also produces the JSON text of a
 * built-in role's defaults. GetDefaultPermissions picks one of four private factory methods by
 * role, and each factory builds a fresh object with an initializer. Any flag a factory leaves out
 * keeps the bool default of false, so a newly added property is denied to every role until a
 * factory sets it.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>Fine-grained permission flags, serialised as JSON.</summary>
public sealed class UserPermissions
{
    // Sales
    public bool CanCreateInvoice { get; set; }
    public bool CanEditInvoice { get; set; }
    public bool CanDeleteInvoice { get; set; }
    public bool CanConfirmInvoice { get; set; }
    public bool CanCancelInvoice { get; set; }
    public bool CanPrintInvoice { get; set; }
    public bool CanApplyDiscount { get; set; }

    // Inventory
    public bool CanViewInventory { get; set; }
    public bool CanCreateProduct { get; set; }
    public bool CanEditProduct { get; set; }
    public bool CanDeleteProduct { get; set; }
    public bool CanAdjustStock { get; set; }
    public bool CanTransferStock { get; set; }
    public bool CanApproveTransfers { get; set; }

    // Purchases
    public bool CanCreatePurchase { get; set; }
    public bool CanEditPurchase { get; set; }
    public bool CanDeletePurchase { get; set; }
    public bool CanApprovePurchase { get; set; }

    // Customers & Suppliers
    public bool CanCreateCustomer { get; set; }
    public bool CanEditCustomer { get; set; }
    public bool CanDeleteCustomer { get; set; }
    public bool CanCreateSupplier { get; set; }
    public bool CanEditSupplier { get; set; }
    public bool CanDeleteSupplier { get; set; }

    // Accounting
    public bool CanViewAccounts { get; set; }
    public bool CanCreateJournalEntry { get; set; }
    public bool CanEditJournalEntry { get; set; }
    public bool CanDeleteJournalEntry { get; set; }
    public bool CanCloseFinancialYear { get; set; }
    /// <summary>
    /// Only the Administrator defaults set this to true. The Manager initializer does not name it,
    /// so it stays false there, as it does for Salesman and Cashier.
    /// </summary>
    public bool CanDeleteVoucher { get; set; }

    // Reports
    public bool CanViewReports { get; set; }
    public bool CanExportReports { get; set; }

    // Administration
    public bool CanManageUsers { get; set; }
    public bool CanManageRoles { get; set; }
    /// <summary>
    /// Granted only by the Administrator defaults. Manager leaves it unnamed, so a manager may
    /// manage users but gets false here.
    /// </summary>
    public bool CanAssignRoles { get; set; }
    public bool CanViewAuditTrail { get; set; }
    public bool CanBackupRestore { get; set; }
    public bool CanManageCompany { get; set; }
    public bool CanManageSettings { get; set; }

    /// <summary>Serialised default permissions for a built-in role.</summary>
    public static string GetDefaultPermissions(UserRole role)
    {
        // Any role other than the four matched here throws ArgumentOutOfRangeException rather than
        // yielding an empty set of permissions.
        var permissions = role switch
        {
            UserRole.Administrator => AdministratorPermissions(),
            UserRole.Manager => ManagerPermissions(),
            UserRole.Salesman => SalesmanPermissions(),
            UserRole.Cashier => CashierPermissions(),
            _ => throw new ArgumentOutOfRangeException(nameof(role)),
        };

        // Each call serialises a new instance. No JsonSerializerOptions are passed, so every flag
        // is written, false ones included, under its property name unchanged.
        return System.Text.Json.JsonSerializer.Serialize(permissions);
    }

    /// <summary>
    /// Grants all 39 flags, so this is the one role where nothing rests on defaults.
    /// </summary>
    private static UserPermissions AdministratorPermissions() => new()
    {
        CanCreateInvoice = true, CanEditInvoice = true, CanDeleteInvoice = true, CanConfirmInvoice = true, CanCancelInvoice = true, CanPrintInvoice = true, CanApplyDiscount = true,
        CanViewInventory = true, CanCreateProduct = true, CanEditProduct = true, CanDeleteProduct = true, CanAdjustStock = true, CanTransferStock = true, CanApproveTransfers = true,
        CanCreatePurchase = true, CanEditPurchase = true, CanDeletePurchase = true, CanApprovePurchase = true,
        CanCreateCustomer = true, CanEditCustomer = true, CanDeleteCustomer = true, CanCreateSupplier = true, CanEditSupplier = true, CanDeleteSupplier = true,
        CanViewAccounts = true, CanCreateJournalEntry = true, CanEditJournalEntry = true, CanDeleteJournalEntry = true, CanCloseFinancialYear = true, CanDeleteVoucher = true,
        CanViewReports = true, CanExportReports = true,
        CanManageUsers = true, CanManageRoles = true, CanAssignRoles = true, CanViewAuditTrail = true, CanBackupRestore = true, CanManageCompany = true, CanManageSettings = true,
    };

    /// <summary>
    /// Manager does most daily work but cannot delete invoices, products, purchases, customers or
    /// suppliers, cannot create, edit or delete journal entries, close the year, manage roles or
    /// back up. The explicit false values give the same result as leaving them out.
    /// </summary>
    private static UserPermissions ManagerPermissions() => new()
    {
        CanCreateInvoice = true, CanEditInvoice = true, CanDeleteInvoice = false, CanConfirmInvoice = true, CanCancelInvoice = true, CanPrintInvoice = true, CanApplyDiscount = true,
        CanViewInventory = true, CanCreateProduct = true, CanEditProduct = true, CanDeleteProduct = false, CanAdjustStock = true, CanTransferStock = true, CanApproveTransfers = true,
        CanCreatePurchase = true, CanEditPurchase = true, CanDeletePurchase = false, CanApprovePurchase = true,
        CanCreateCustomer = true, CanEditCustomer = true, CanDeleteCustomer = false, CanCreateSupplier = true, CanEditSupplier = true, CanDeleteSupplier = false,
        CanViewAccounts = true, CanCreateJournalEntry = false, CanEditJournalEntry = false, CanDeleteJournalEntry = false, CanCloseFinancialYear = false,
        CanViewReports = true, CanExportReports = true,
        CanManageUsers = true, CanManageRoles = false, CanViewAuditTrail = true, CanBackupRestore = false, CanManageCompany = true, CanManageSettings = true,
    };

    /// <summary>
    /// Names only invoice, inventory-view, customer and report-view flags, so every purchase,
    /// supplier, accounting and administration flag falls to false. For example, CanConfirmInvoice
    /// is true while CanCancelInvoice is false.
    /// </summary>
    private static UserPermissions SalesmanPermissions() => new()
    {
        CanCreateInvoice = true, CanEditInvoice = true, CanDeleteInvoice = false, CanConfirmInvoice = true, CanCancelInvoice = false, CanPrintInvoice = true, CanApplyDiscount = true,
        CanViewInventory = true,
        CanCreateCustomer = true, CanEditCustomer = true, CanDeleteCustomer = false,
        CanViewReports = true,
    };

    /// <summary>
    /// The narrowest set: create, confirm and print invoices, view inventory and create customers.
    /// Because CanViewReports and CanApplyDiscount are false or unnamed, reports and discounts are
    /// denied.
    /// </summary>
    private static UserPermissions CashierPermissions() => new()
    {
        CanCreateInvoice = true, CanEditInvoice = false, CanDeleteInvoice = false, CanConfirmInvoice = true, CanCancelInvoice = false, CanPrintInvoice = true, CanApplyDiscount = false,
        CanViewInventory = true,
        CanCreateCustomer = true, CanEditCustomer = false,
    };
}
