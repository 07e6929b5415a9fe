/*
 * Works out a company's cost-of-sales figures over a date range from its inventory and cost
 * accounts. Opening stock is the inventory balance on the day before the range plus Opening-type
 * entries inside it, and closing stock is the balance on the last day. Purchases come from
 * purchase invoice and return postings, and the part of cost the other figures leave unexplained
 * becomes the manual figure.
 */
using System.Data.Common;
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private async Task<CostFigures> CostOfSalesFiguresAsync(
        Guid companyId, CompanyOptions options, DateTime from, DateTime to, CancellationToken ct)
    {
        var invIds = await ClosingStocks.InventoryAccountIdsAsync(_context, companyId, ct);
        var inv = invIds.ToHashSet();

        // Balances on the day before the range, so postings on the start date count as movement,
        // not opening stock.
        var openStock = SumOf(inv, await BalancesOnAsync(companyId, options, from.AddDays(-1), ct));
        var closeStockBooks = SumOf(inv, await BalancesOnAsync(companyId, options, to, ct));
        var result = await ResultForAsync(companyId, options, from, to, ct);

        var ids = inv.ToList();
        var openingEntries = await _context.JournalEntryLines.AsNoTracking()
            .Join(_context.JournalEntries.AsNoTracking(),
                l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted && !x.l.IsDeleted
                     && x.e.EntryDate >= from && x.e.EntryDate <= to
                     && ids.Contains(x.l.AccountId)
                     && x.e.EntryType == JournalEntryType.Opening)
            .Select(x => x.l.DebitAmount - x.l.CreditAmount)
            .SumAsync(ct);
        // Opening entries dated inside the range are still treated as opening stock.
        openStock += openingEntries;
        var costIds = Under(new[] { "5" });
        var stockCost = _accounts.Where(a => costIds.Contains(a.Id)).Select(a => a.Id).ToHashSet();
        // Only cost accounts with at least one display line in the period result are kept, each
        // mapped to its summed amount.
        var ownAccounts = _accounts.Where(a => stockCost.Contains(a.Id))
            .Where(a => GetDisplayLines(a, result).Any()).ToDictionary(a => a, a => GetDisplayLines(a, result).Sum(l => l.amount));
        var costInResult = SumOf(costIds, result);
        // Net debit minus credit on inventory accounts from purchase invoices and purchase returns
        // in the range.
        var pcPurchased = await _context.JournalEntryLines.AsNoTracking()
            .Join(_context.JournalEntries.AsNoTracking(),
                l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted
                     && x.e.EntryDate >= from && x.e.EntryDate <= to
                     && ids.Contains(x.l.AccountId)
                     && ((x.e.ReferenceType == DocumentReferenceType.PurchaseReturn) || (x.e.ReferenceType == DocumentReferenceType.PurchaseInvoice)))
            .Select(x => x.l.DebitAmount - x.l.CreditAmount)
            .SumAsync(ct);
        // The remainder of cost; for example 1000 + 300 - 200 - 900 - 100 gives 100.
        var pcManual = costInResult + closeStockBooks - openStock - pcPurchased - ownAccounts.Values.Sum();
        return new CostFigures(openStock, pcPurchased, pcManual, ownAccounts, closeStockBooks, costInResult);
    }
}
