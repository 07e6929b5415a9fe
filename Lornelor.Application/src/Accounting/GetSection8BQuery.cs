/*
 * Builds a two-month sales tax summary for the current tenant company from its own journal. One
 * query loads, for the previous and current months, the non-deleted lines posted to two fixed
 * account codes. A local function splits those lines by month and entry type into output and input
 * totals. The static Work method then applies the company's tax profile to each pair of totals.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Compõe o mês corrente e o anterior do imposto sobre vendas da empresa a partir do próprio razão:
/// imposto a recolher (saídas) e imposto a recuperar (entradas), com o perfil tributário
/// configurado pela própria empresa.
/// </summary>
public sealed record GetSection8BQuery(DateTime? Today = null) : IRequest<Result<Section8BSummary>>;

public sealed class GetSection8BQueryHandler : IRequestHandler<GetSection8BQuery, Result<Section8BSummary>>
{
    private readonly IApplicationDbContext _context;

    public GetSection8BQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Only lines of these entry types count toward the output total; other entry types posted to
    /// the output account are ignored.
    /// </summary>
    internal static readonly HashSet<JournalEntryType> OutputTaxEntries = new()
    {
        JournalEntryType.Sales,
        JournalEntryType.SalesInvoice,
        JournalEntryType.CreditNote,
        JournalEntryType.SalesReturn,
        JournalEntryType.Return,
    };

    /// <summary>
    /// Only lines of these entry types count toward the input total, as a filter that mirrors
    /// OutputTaxEntries.
    /// </summary>
    internal static readonly HashSet<JournalEntryType> InputTaxEntries = new()
    {
        JournalEntryType.Purchase,
        JournalEntryType.PurchaseInvoice,
        JournalEntryType.PurchaseReturn,
        JournalEntryType.DebitNote,
        JournalEntryType.SupplierDebitNote,
    };

    public async Task<Result<Section8BSummary>> Handle(GetSection8BQuery request, CancellationToken ct)
    {
        // Without a company in scope, the handler returns a failure result before any database
        // access.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Section8BSummary>();

        var options = await CompanyOptions.LoadAsync(_context, companyId, ct);
        var profile = options.SalesTax ?? new SalesTaxProfile();

        // On any day of month M, the window runs from the first of M−1 up to, but not including,
        // the first of M+1.
        var today = (request.Today ?? DateTime.Today).Date;
        var currentMonth = new DateTime(today.Year, today.Month, 1);
        var lastMonth = currentMonth.AddMonths(-1);
        var end = currentMonth.AddMonths(1);
        const string outputCode = "2102001";
        const string inputCode = "1106001";

        // A single query covers both months; each month is separated out in memory by
        // ComposeMonth.
        var lines = await _context.JournalEntryLines.AsNoTracking()
            .Join(_context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(le => le.e.CompanyId == companyId && !le.e.IsDeleted
                         && le.e.EntryDate >= lastMonth && le.e.EntryDate < end
                         && (le.l.AccountCode == outputCode || le.l.AccountCode == inputCode))
            .Select(le => new { le.e.EntryDate, le.e.EntryType, le.l.AccountCode, le.l.DebitAmount, le.l.CreditAmount })
            .ToListAsync(ct);

        // The output balance is credits minus debits, while the input balance is debits minus
        // credits.
        Section8BMonth ComposeMonth(DateTime month)
        {
            var monthLines = lines.Where(l => l.EntryDate >= month && l.EntryDate < month.AddMonths(1)).ToList();
            var output = monthLines.Where(l => l.AccountCode == outputCode && OutputTaxEntries.Contains(l.EntryType))
                                   .Sum(l => l.CreditAmount - l.DebitAmount);
            var input = monthLines.Where(l => l.AccountCode == inputCode && InputTaxEntries.Contains(l.EntryType))
                                  .Sum(l => l.DebitAmount - l.CreditAmount);
            return Work(month, output, input, profile);
        }

        // The months are listed with the current month first and the previous month second.
        var summary = new Section8BSummary(profile.Applies, profile.CategoryTitle, profile.EffectivePercent,
            new[] { currentMonth, lastMonth }.Select(ComposeMonth).ToList());
        return Result.Success(summary);
    }

    /// <summary>
    /// With Applies, a 10% rate, output 1000 and input 150: outputTax is 100, credited input is
    /// 100, Disallowed is 50, Payable is 900 and Minimum is 900.
    /// </summary>
    public static Section8BMonth Work(DateTime month, decimal output, decimal input, SalesTaxProfile profile)
    {
        // When the profile does not apply, MaxValue ensures that the Min on the next line never
        // caps the credited input.
        var outputTax = profile.Applies ? Math.Round(Math.Max(0m, output) * profile.EffectivePercent / 100m, 2) : decimal.MaxValue;
        var inputCredited = Math.Min(Math.Max(0m, input), outputTax);
        return new Section8BMonth(
            Month: month, Output: output, Input: input,
            Adjustable: inputCredited, Disallowed: Math.Max(0m, input) - inputCredited,
            Payable: output - inputCredited,
            Minimum: profile.Applies ? Math.Max(0m, output) - outputTax : 0m);
    }
}
