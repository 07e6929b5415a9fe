/*
 * Packs the permission flags into one 64-bit value, one bit per flag, so a set of permissions is
 * combined with | and tested with & or HasFlag. The bits follow the order of the constants in
 * Permissions, from CanCreateInvoice at bit 0 to CanManageSettings at bit 38.
 */
namespace Lornelor.Domain.Enums;

/// <summary>
/// The permission flags of <see cref="Entities.UserPermissions"/> as one set of bits, one bit a flag,
/// named as <see cref="Lornelor.Domain.Permissions"/> names them.
/// </summary>
[Flags]
public enum Permission : long
{
    /// <summary>
    /// The empty set. HasFlag(None) is true for any value, so test a real flag instead.
    /// </summary>
    None = 0,
    CanCreateInvoice = 1L << 0,
    CanEditInvoice = 1L << 1,
    CanDeleteInvoice = 1L << 2,
    CanConfirmInvoice = 1L << 3,
    CanCancelInvoice = 1L << 4,
    CanPrintInvoice = 1L << 5,
    CanApplyDiscount = 1L << 6,
    CanViewInventory = 1L << 7,
    CanCreateProduct = 1L << 8,
    CanEditProduct = 1L << 9,
    CanDeleteProduct = 1L << 10,
    CanAdjustStock = 1L << 11,
    CanTransferStock = 1L << 12,
    CanApproveTransfers = 1L << 13,
    CanCreatePurchase = 1L << 14,
    CanEditPurchase = 1L << 15,
    CanDeletePurchase = 1L << 16,
    CanApprovePurchase = 1L << 17,
    CanCreateCustomer = 1L << 18,
    CanEditCustomer = 1L << 19,
    CanDeleteCustomer = 1L << 20,
    CanCreateSupplier = 1L << 21,
    CanEditSupplier = 1L << 22,
    CanDeleteSupplier = 1L << 23,
    CanViewAccounts = 1L << 24,
    CanCreateJournalEntry = 1L << 25,
    CanEditJournalEntry = 1L << 26,
    CanDeleteJournalEntry = 1L << 27,
    CanCloseFinancialYear = 1L << 28,
    CanDeleteVoucher = 1L << 29,
    CanViewReports = 1L << 30,
    CanExportReports = 1L << 31,
    /// <summary>
    /// From here on the flags sit above bit 31, which is why the enum is long and every shift
    /// starts from 1L; on an int, 1 &lt;&lt; 32 wraps back to 1.
    /// </summary>
    CanManageUsers = 1L << 32,
    CanManageRoles = 1L << 33,
    CanAssignRoles = 1L << 34,
    CanViewAuditTrail = 1L << 35,
    CanBackupRestore = 1L << 36,
    CanManageCompany = 1L << 37,
    CanManageSettings = 1L << 38
}
