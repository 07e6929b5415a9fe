using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Money a field collector (a Salesman or a Cashier) takes in cash is not yet the company's
/// cash: it is owed by the collector until remitted. Such a collection debits "Due from
/// Collectors" (1103002) instead of cash, and the remittance later moves it to cash or bank.
/// </summary>
internal static class CollectorLiabilityHelper
{
    /// <summary>The collectors' control account, "Due from Collectors".</summary>
    public const string DueFromCollectorsAccount = "1103002";

    /// <summary>Salesmen and cashiers collect in the field or at the till; managers and owners do not.</summary>
    public static bool IsFieldCollector(UserRole? role) => role is UserRole.Salesman or UserRole.Cashier;

    /// <summary>Cash passes through the collector's hands; a bank transfer or a credit sale does not.</summary>
    public static bool PassesThroughCollector(InvoicePaymentMode mode) =>
        mode is InvoicePaymentMode.Cash or InvoicePaymentMode.Paid;

    /// <summary>
    /// The account a receipt is debited to: a field collector's cash goes to the collectors'
    /// control account, everything else to the cash or bank account of its payment mode.
    /// </summary>
    public static string DebitAccountForReceipt(UserRole? collectorRole, InvoicePaymentMode mode) =>
        IsFieldCollector(collectorRole) && PassesThroughCollector(mode)
            ? DueFromCollectorsAccount
            : SalesInvoicePaymentHelper.CollectionAccountCode(mode);

    /// <summary>
    /// An invoice collected on issue in cash by a field collector is recorded against that
    /// collector, so their statement and balance owed include it. Any other invoice carries no
    /// collector.
    /// </summary>
    public static void ApplyInvoiceCollectorAttribution(
        SalesInvoice invoice, Guid? collectorUserId, UserRole? collectorRole, string? modifiedBy)
    {
        var attributed = collectorUserId is not null
                         && invoice.PaymentMode is { } mode
                         && DebitAccountForReceipt(collectorRole, mode) == DueFromCollectorsAccount;
        invoice.SetCollectedBy(attributed ? collectorUserId : null, modifiedBy ?? string.Empty);
    }
}

/// <summary>What a field collector owes the company: cash collected, less what was remitted.</summary>
internal static class CollectorBalanceCalculator
{
    /// <summary>
    /// Cash receipts the collector took, plus live invoices collected on issue by the collector
    /// (of a POS sale split across tenders, only its cash part), less the collector's
    /// remittances. Never below zero.
    /// </summary>
    public static async Task<decimal> GetAmountOwedAsync(
        IApplicationDbContext context, Guid companyId, Guid collectorUserId, CancellationToken cancellationToken)
    {
        var receipts = await context.CustomerReceipts.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.CollectedByUserId == collectorUserId
                        && (r.PaymentMode == InvoicePaymentMode.Cash || r.PaymentMode == InvoicePaymentMode.Paid))
            .SumAsync(r => (decimal?)r.Amount, cancellationToken) ?? 0m;

        var invoices = await context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.CollectedByUserId == collectorUserId
                        && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .SumAsync(i => (decimal?)(i.IsPosSale && i.PosCashPaid + i.PosCardPaid + i.PosWalletPaid > 0
                ? i.PosCashPaid
                : i.TotalAmount), cancellationToken) ?? 0m;

        var remitted = await context.CollectorRemittances.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.CollectorUserId == collectorUserId)
            .SumAsync(r => (decimal?)r.Amount, cancellationToken) ?? 0m;

        return Math.Max(0m, receipts + invoices - remitted);
    }
}
