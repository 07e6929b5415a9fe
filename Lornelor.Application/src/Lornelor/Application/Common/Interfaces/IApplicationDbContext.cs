/*
 * Database surface that the application layer works through: one EF Core DbSet per stored entity,
 * covering sign-in and companies, sales, purchasing, stock, accounting, payroll, attendance and
 * imports. Handlers query and change entities through the sets, then call SaveChangesAsync so the
 * tracked changes are written. AllOrNothingAsync runs a piece of work as one unit and keeps it
 * only when the keep check accepts its result. Default members add alias names for three sets and
 * expose the current company id, read from CurrentCompanyAccessor.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Entities.Admin;
using System.Linq.Expressions;

namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Members with bodies here are default interface members: an implementing class inherits them only
/// through this interface type, so calling them needs an IApplicationDbContext reference, not the
/// concrete class.
/// </summary>
public interface IApplicationDbContext
{
    DbSet<ApplicationUser> Users { get; }
    DbSet<ShopRole> ShopRoles { get; }
    DbSet<BusinessAccess> BusinessAccess { get; }
    DbSet<SignInSession> SignInSessions { get; }
    DbSet<EmailCode> EmailCodes { get; }
    DbSet<Invitation> Invitations { get; }
    DbSet<Company> Companies { get; }
    DbSet<Client> Clients { get; }
    DbSet<ClientLicense> ClientLicenses { get; }
    DbSet<FinancialYear> FinancialYears { get; }
    DbSet<AuditLog> AuditLogs { get; }
    DbSet<AppSetting> AppSettings { get; }
    DbSet<DashboardStatsSnapshot> DashboardStatsSnapshots { get; }
    DbSet<SalesInvoice> SalesInvoices { get; }
    DbSet<Category> Categories { get; }
    DbSet<ItemGroup> ItemGroups { get; }
    DbSet<PendingCharge> PendingCharges { get; }
    DbSet<Brand> Brands { get; }
    DbSet<ProductUnit> Units { get; }
    DbSet<Warehouse> Warehouses { get; }
    DbSet<Product> Products { get; }
    DbSet<Service> Services { get; }
    DbSet<ServiceComponent> ServiceComponents { get; }
    DbSet<Customer> Customers { get; }
    DbSet<Supplier> Suppliers { get; }
    DbSet<ProductStock> ProductStocks { get; }
    /// <summary>
    /// Also exposed as StockTransactions below; the alias returns this property.
    /// </summary>
    DbSet<StockLedgerEntry> StockLedgerEntries { get; }
    DbSet<TillClosing> TillClosings { get; }
    DbSet<StockAdjustment> StockAdjustments { get; }
    DbSet<StockAdjustmentLine> StockAdjustmentLines { get; }
    DbSet<StockTransfer> StockTransfers { get; }
    DbSet<StockTransferLine> StockTransferLines { get; }
    DbSet<TransferOrder> TransferOrders { get; }
    DbSet<TransferOrderLine> TransferOrderLines { get; }
    DbSet<PurchaseOrder> PurchaseOrders { get; }
    DbSet<PurchaseOrderLine> PurchaseOrderLines { get; }
    DbSet<GoodsReceivedNote> GoodsReceivedNotes { get; }
    DbSet<GoodsReceivedNoteLine> GoodsReceivedNoteLines { get; }
    DbSet<GoodsDispatchNote> GoodsDispatchNotes { get; }
    DbSet<GoodsDispatchNoteLine> GoodsDispatchNoteLines { get; }
    DbSet<PurchaseInvoice> PurchaseInvoices { get; }
    DbSet<PurchaseInvoiceLine> PurchaseInvoiceLines { get; }
    DbSet<SupplierReturn> SupplierReturns { get; }
    DbSet<SupplierReturnLine> SupplierReturnLines { get; }
    DbSet<SupplierPayment> SupplierPayments { get; }
    DbSet<SupplierDebitNote> SupplierDebitNotes { get; }
    DbSet<SupplierDebitNoteLine> SupplierDebitNoteLines { get; }
    DbSet<Quotation> Quotations { get; }
    DbSet<QuotationLine> QuotationLines { get; }
    DbSet<SalesOrder> SalesOrders { get; }
    DbSet<SalesOrderLine> SalesOrderLines { get; }
    DbSet<DeliveryNote> DeliveryNotes { get; }
    DbSet<DeliveryNoteLine> DeliveryNoteLines { get; }
    DbSet<SalesInvoiceLine> SalesInvoiceLines { get; }
    DbSet<CustomerReturn> CustomerReturns { get; }
    DbSet<CustomerReturnLine> CustomerReturnLines { get; }
    DbSet<CustomerReceipt> CustomerReceipts { get; }
    DbSet<CollectorRemittance> CollectorRemittances { get; }
    DbSet<RecurringInvoiceSchedule> RecurringInvoiceSchedules { get; }
    DbSet<RefreshToken> RefreshTokens { get; }
    /// <summary>
    /// Also reachable as Accounts below; both names return this set.
    /// </summary>
    DbSet<ChartOfAccount> ChartOfAccounts { get; }
    DbSet<JournalEntry> JournalEntries { get; }
    /// <summary>
    /// Also exposed as JournalLines; the alias simply returns this property.
    /// </summary>
    DbSet<JournalEntryLine> JournalEntryLines { get; }
    DbSet<BankReconciliation> BankReconciliations { get; }
    DbSet<BankReconciliationLine> BankReconciliationLines { get; }
    DbSet<Attachment> Attachments { get; }
    DbSet<CustomerCreditNote> CustomerCreditNotes { get; }
    DbSet<CustomerCreditNoteLine> CustomerCreditNoteLines { get; }
    DbSet<Voucher> Vouchers { get; }
    DbSet<VoucherLine> VoucherLines { get; }
    DbSet<FinancialYearClosing> FinancialYearClosings { get; }
    DbSet<BudgetEntry> BudgetEntries { get; }
    DbSet<PostDatedCheque> PostDatedCheques { get; }
    DbSet<OrderDocument> OrderDocuments { get; }
    DbSet<RecurringVoucherSchedule> RecurringVoucherSchedules { get; }
    DbSet<VoucherApproval> VoucherApprovals { get; }
    DbSet<VerificationRequest> VerificationRequests { get; }
    DbSet<UserNotification> UserNotifications { get; }
    DbSet<ChatMessage> ChatMessages { get; }
    DbSet<CostCentre> CostCentres { get; }
    DbSet<StockCostLayer> StockCostLayers { get; }
    DbSet<ExchangeAdjustment> ExchangeAdjustments { get; }
    DbSet<OrderDocumentLine> OrderDocumentLines { get; }
    DbSet<FixedAsset> FixedAssets { get; }
    DbSet<FixedAssetMaintenance> FixedAssetMaintenances { get; }
    DbSet<Employee> Employees { get; }
    DbSet<SalaryPayment> SalaryPayments { get; }
    DbSet<ProvidentFundPayout> ProvidentFundPayouts { get; }
    /// <summary>
    /// This entity type lives in the Application Payroll feature namespace rather than
    /// Domain.Entities like the other sets, so it is written out in full.
    /// </summary>
    DbSet<Lornelor.Application.Features.Payroll.ProvidentFundContribution> ProvidentFundContributions { get; }
    DbSet<EmployeeLoan> EmployeeLoans { get; }
    DbSet<LeaveEntry> LeaveEntries { get; }
    DbSet<GratuityEntry> GratuityEntries { get; }
    DbSet<FinalSettlement> FinalSettlements { get; }
    DbSet<StockBatch> StockBatches { get; }
    DbSet<StockBatchMovement> StockBatchMovements { get; }
    DbSet<SerialNumber> SerialNumbers { get; }
    DbSet<StockCount> StockCounts { get; }
    DbSet<LandedCost> LandedCosts { get; }
    DbSet<Recipe> Recipes { get; }
    DbSet<ProductionOrder> ProductionOrders { get; }
    DbSet<LetterOfCredit> LettersOfCredit { get; }
    DbSet<ImportGd> ImportGds { get; }
    DbSet<ImportGdLine> ImportGdLines { get; }
    DbSet<ImportGdLevy> ImportGdLevies { get; }
    DbSet<ImportGdCharge> ImportGdCharges { get; }
    DbSet<PriceList> PriceLists { get; }
    DbSet<SalesScheme> SalesSchemes { get; }
    DbSet<Lead> Leads { get; }
    DbSet<SalesRoute> SalesRoutes { get; }
    DbSet<Vehicle> Vehicles { get; }
    DbSet<LoadSheet> LoadSheets { get; }
    DbSet<PrincipalClaim> PrincipalClaims { get; }
    DbSet<SalesTarget> SalesTargets { get; }
    DbSet<Project> Projects { get; }
    DbSet<PayrollRun> PayrollRuns { get; }
    DbSet<AttendancePunch> AttendancePunches { get; }
    DbSet<ImportJob> ImportJobs { get; }

    // Other names the code uses for the sets above.
    DbSet<JournalEntryLine> JournalLines => JournalEntryLines;
    /// <summary>
    /// Expression-bodied alias: each read calls ChartOfAccounts again, so queries and changes
    /// through either name go to the same set of this context.
    /// </summary>
    DbSet<ChartOfAccount> Accounts => ChartOfAccounts;
    /// <summary>
    /// Same pattern: StockTransactions and StockLedgerEntries name one set, so renaming or removing
    /// the target means the alias must follow.
    /// </summary>
    DbSet<StockLedgerEntry> StockTransactions => StockLedgerEntries;

    /// <summary>The company the request works in (see <see cref="CurrentCompanyAccessor"/>); Guid.Empty when none.</summary>
    Guid CurrentCompanyId => CurrentCompanyAccessor.CompanyId ?? Guid.Empty;
    /// <summary>The same as <see cref="CurrentCompanyId"/>.</summary>
    Guid CompanyId => CurrentCompanyId;

    /// <summary>
    /// Writes the tracked changes; entities added or changed through the sets do not reach the
    /// database until one of these overloads runs.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Overload that takes the acting user's id with the save; the string comes first, so a call
    /// with only a token picks the overload above.
    /// </summary>
    Task<int> SaveChangesAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Physically deletes the records of one kind that match <paramref name="where"/>.
    /// </summary>
    Task<int> PurgeAsync<T>(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default)
        where T : BaseEntity;

    /// <summary>
    /// Runs <paramref name="work"/> as one unit, kept only if <paramref name="keep"/> accepts the result.
    /// </summary>
    Task<T> AllOrNothingAsync<T>(Func<Task<T>> work, Func<T, bool> keep, CancellationToken cancellationToken);
}
