/*
 * Works out the sales tax to withhold from a supplier payment. It loads the company's withholding
 * options and the purchase bills being paid, measures each bill's third-schedule portion from its
 * lines, and hands those figures to SalesTaxWithholding.Evaluate. It also finds or creates the
 * payable ledger account for the withheld amount.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Vouchers;

public sealed record GetSalesTaxWithholdingQuery(Guid SupplierId,
    IReadOnlyList<StWithholdingBill> Bills,
    bool? SupplierActive) : IRequest<Result<StWithholdingResult>>;

public sealed class GetSalesTaxWithholdingQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetSalesTaxWithholdingQuery, Result<StWithholdingResult>>
{
    public async Task<Result<StWithholdingResult>> Handle(GetSalesTaxWithholdingQuery request,
        CancellationToken ct)
    {
        var companyId = await db.CurrentCompanyIdAsync(ct);
        var options = (await CompanyOptions.LoadAsync(db, companyId, ct)).WithholdingTax;

        // Only bills with a positive applied amount are loaded, so other bills produce no figures.
        var ids = request.Bills.Where(b => b.Applied > 0).Select(b => b.BillId).ToList();
        var rows = await db.PurchaseInvoices
                .Where(p => p.CompanyId == companyId && !p.IsDeleted && ids.Contains(p.Id))
                .Select(p => new { p.Id, p.TotalAmount, p.SubTotal, p.TaxAmount, p.DiscountAmount })
                .ToListAsync(ct);
        // Lines are limited to the current company through their parent invoice, and SaleType
        // comes from the line's product.
        var lines = await db.PurchaseInvoiceLines
                .Where(l => !l.IsDeleted && ids.Contains(l.PurchaseInvoiceId)
                    && db.PurchaseInvoices.Any(p => p.Id == l.PurchaseInvoiceId && p.CompanyId == companyId))
                .Select(l => new { l.PurchaseInvoiceId, l.LineTotal, l.FbrScenarioId,
                    SaleType = db.Products.Where(p => p.Id == l.ProductId).Select(p => p.SaleType).FirstOrDefault() })
                .ToListAsync(ct);
        // Repeated entries for one bill are summed, so applied[b.Id] gives that bill's total
        // applied amount.
        var applied = request.Bills.GroupBy(b => b.BillId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.Applied));

        var figures = rows.Select(b =>
        {
            var invLines = lines.Where(l => l.PurchaseInvoiceId == b.Id).ToList();
            var thirdSchedule = invLines.Where(l => SalesTaxWithholding.IsThirdSchedule(
                l.FbrScenarioId, l.SaleType)).Sum(l => l.LineTotal);
            var totalLines = invLines.Sum(l => l.LineTotal);
            // Discount is taken off the subtotal, and the result is clamped so it never goes below
            // zero.
            var net = Math.Max(0, b.SubTotal - b.DiscountAmount);
            // For example, third-schedule lines of 300 out of 1000 give a share of 0.3, so a net
            // of 900 yields 270.00. The share is capped at 1 and is 0 when the lines total zero or
            // less.
            var share = totalLines <= 0 ? 0m : Math.Min(1m, thirdSchedule / totalLines);
            return new StWithholdingBillFigures(b.TotalAmount, net, b.TaxAmount,
                Math.Round(net * share, 2), Math.Round(b.TaxAmount * share, 2), applied[b.Id]);
        }).ToList();
        return SalesTaxWithholding.Evaluate(options, request.SupplierId, figures, request.SupplierActive);
    }
}

/// <summary>
/// The WHT-ST Payable control account, auto-seeded under 2102 Tax
/// Liabilities.
/// </summary>
public static class StWithheldAccount
{
    public const string Name = "Sales Tax Withheld Payable";

    /// <summary>
    /// Returns the code of a non-group account whose name matches Name, ignoring case. If none
    /// exists, it adds a new liability account and returns its code without saving, so the caller
    /// must save the context.
    /// </summary>
    public static async Task<string> EnsureAsync(IApplicationDbContext db, Guid companyId,
        string deviceId, string userId, CancellationToken ct)
    {
        var existing = await db.ChartOfAccounts
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToListAsync(ct);
        var match = existing.FirstOrDefault(a => !a.IsGroup && string.Equals(a.Name, Name,
            StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match.Code;

        // Falls back from group 2102 to 21 to 2, and First throws if no account has code 2.
        var group = existing.FirstOrDefault(a => a.IsGroup && a.Code == "2102")
            ?? existing.FirstOrDefault(a => a.Code == "21")
            ?? existing.First(a => a.Code == "2");
        var taken = existing.Select(a => a.Code).ToHashSet();
        var code = Application.Features.Accounting.ChartRules.SuggestCode(group.Code,
            existing.Where(a => a.ParentAccountId == group.Id).Select(a => a.Code),
            taken, false);
        var ledger = new ChartOfAccount(companyId, code, Name,
            Lornelor.Domain.Enums.AccountType.Liability, false, deviceId, userId);
        ledger.SetPlacement(group.Id, false, userId);
        db.ChartOfAccounts.Add(ledger);
        return ledger.Code;
    }
}
