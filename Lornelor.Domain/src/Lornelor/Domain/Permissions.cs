namespace Lornelor.Domain;

/// <summary>
/// The names of the permission flags a person can hold, as <see cref="Entities.UserPermissions"/>
/// writes them into its JSON. Each constant is the flag's own name, so a check by constant and a
/// check by <c>nameof</c> ask for the same key. The other permission-name classes are this class
/// under the names parts of the product call it.
/// </summary>
public class Permissions
{
    protected Permissions() { }

    public const string CanCreateInvoice = "CanCreateInvoice";
    public const string CanEditInvoice = "CanEditInvoice";
    public const string CanDeleteInvoice = "CanDeleteInvoice";
    public const string CanConfirmInvoice = "CanConfirmInvoice";
    public const string CanCancelInvoice = "CanCancelInvoice";
    public const string CanPrintInvoice = "CanPrintInvoice";
    public const string CanApplyDiscount = "CanApplyDiscount";
    public const string CanViewInventory = "CanViewInventory";
    public const string CanCreateProduct = "CanCreateProduct";
    public const string CanEditProduct = "CanEditProduct";
    public const string CanDeleteProduct = "CanDeleteProduct";
    public const string CanAdjustStock = "CanAdjustStock";
    public const string CanTransferStock = "CanTransferStock";
    public const string CanApproveTransfers = "CanApproveTransfers";
    public const string CanCreatePurchase = "CanCreatePurchase";
    public const string CanEditPurchase = "CanEditPurchase";
    public const string CanDeletePurchase = "CanDeletePurchase";
    public const string CanApprovePurchase = "CanApprovePurchase";
    public const string CanCreateCustomer = "CanCreateCustomer";
    public const string CanEditCustomer = "CanEditCustomer";
    public const string CanDeleteCustomer = "CanDeleteCustomer";
    public const string CanCreateSupplier = "CanCreateSupplier";
    public const string CanEditSupplier = "CanEditSupplier";
    public const string CanDeleteSupplier = "CanDeleteSupplier";
    public const string CanViewAccounts = "CanViewAccounts";
    public const string CanCreateJournalEntry = "CanCreateJournalEntry";
    public const string CanEditJournalEntry = "CanEditJournalEntry";
    public const string CanDeleteJournalEntry = "CanDeleteJournalEntry";
    public const string CanCloseFinancialYear = "CanCloseFinancialYear";
    public const string CanDeleteVoucher = "CanDeleteVoucher";
    public const string CanViewReports = "CanViewReports";
    public const string CanExportReports = "CanExportReports";
    public const string CanManageUsers = "CanManageUsers";
    public const string CanManageRoles = "CanManageRoles";
    public const string CanAssignRoles = "CanAssignRoles";
    public const string CanViewAuditTrail = "CanViewAuditTrail";
    public const string CanBackupRestore = "CanBackupRestore";
    public const string CanManageCompany = "CanManageCompany";
    public const string CanManageSettings = "CanManageSettings";
}
