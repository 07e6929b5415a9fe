/*
 * Finds a journal entry of the current company and works out which application screen owns it,
 * returning a route key and title or a failure. Handle checks the tenant scope and loads a few
 * columns of the entry, skipping deleted ones, then hands them to ScreenAsync. ScreenAsync maps
 * year-end entries and most reference types straight to a screen. For payroll and voucher-like
 * references it probes tables in a fixed order, and the first table that holds the id decides the
 * screen.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Resolves which screen owns a journal entry.
/// Payroll and voucher references are matched against the records they may
/// point to; other reference types map straight to their screen.
/// </summary>
public sealed class GetEntryScreenQueryHandler : IRequestHandler<GetEntryScreenQuery, Result<EntryScreenDto>>
{
    private readonly IApplicationDbContext _context;

    public GetEntryScreenQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<EntryScreenDto>> Handle(GetEntryScreenQuery request, CancellationToken ct)
    {
        // The entry filter below needs companyId, so no query runs when the tenant scope has no
        // company.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<EntryScreenDto>();

        // Because of the company and IsDeleted conditions, a deleted entry or another company's
        // entry reports "Entry not found." just like an unknown id.
        var entry = await _context.JournalEntries
            .AsNoTracking()
            .Where(e => e.Id == request.EntryId && e.CompanyId == companyId && !e.IsDeleted)
            .Select(e => new
            {
                e.EntryType,
                e.ReferenceType,
                e.ReferenceId,
                e.Description
            })
            .FirstOrDefaultAsync(ct);

        if (entry == null)
            return Result.Failure<EntryScreenDto>("Entry not found.");

        // A null description becomes an empty string, so the StartsWith test in the voucher branch
        // always has a string to check.
        var screen = await ScreenAsync(
            entry.EntryType, entry.ReferenceType, entry.ReferenceId,
            entry.Description ?? "", companyId, ct);

        // A null screen means the entry exists but no rule below matched it.
        return screen == null
            ? Result.Failure<EntryScreenDto>("This entry has no screen of its own.")
            : Result.Success(screen);
    }

    private async Task<EntryScreenDto?> ScreenAsync(
        Domain.Enums.JournalEntryType type,
        Domain.Enums.DocumentReferenceType? reference,
        Guid? id, string description, Guid companyId, CancellationToken ct)
    {
        // This test runs before the reference switch, so a year-end entry gets this screen
        // whatever reference it carries.
        if (type == Domain.Enums.JournalEntryType.YearEnd)
            return new EntryScreenDto("year-end", "Accounting Period");

        switch (reference)
        {
            case Domain.Enums.DocumentReferenceType.Payroll:
                // A payroll reference with no id, or with an id found in none of these tables,
                // breaks out of the switch. It then fails the opening-balance test, since the
                // reference is not null, and ends as null.
                if (id is { } payroll)
                {
                    if (await _context.PayrollRuns.AsNoTracking()
                            .AnyAsync(r => r.Id == payroll && r.CompanyId == companyId, ct) ||
                        await _context.SalaryPayments.AsNoTracking()
                            .AnyAsync(p => p.Id == payroll, ct))
                        return new EntryScreenDto("payroll-run", "Run Payroll");

                    // Each payroll table is only queried when the earlier ones missed, so an id
                    // present in several tables takes the earliest screen.
                    if (await _context.ProvidentFundPayouts.AsNoTracking()
                            .AnyAsync(o => o.Id == payroll && o.CompanyId == companyId, ct))
                        return new EntryScreenDto("payroll-pf", "Provident Fund");

                    if (await _context.EmployeeLoans.AsNoTracking()
                            .AnyAsync(l => l.Id == payroll && l.CompanyId == companyId, ct))
                        return new EntryScreenDto("payroll-loans", "Advances and Loans");

                    if (await _context.FinalSettlements.AsNoTracking()
                            .AnyAsync(f => f.Id == payroll && f.CompanyId == companyId, ct))
                        return new EntryScreenDto("payroll-settlement", "Final Settlement");
                }
                break;

            case Domain.Enums.DocumentReferenceType.Exchange:
                return new EntryScreenDto("exchange-differences", "Exchange Differences");

            case Domain.Enums.DocumentReferenceType.OpeningStock:
                return new EntryScreenDto("opening-stock", "Opening Stock");

            case Domain.Enums.DocumentReferenceType.StockAdjustment:
                return new EntryScreenDto("inventory", "Stock Levels");

            case Domain.Enums.DocumentReferenceType.GoodsReceived:
                return new EntryScreenDto("goods-received", "Goods Received");

            case Domain.Enums.DocumentReferenceType.ProductionRun:
                return new EntryScreenDto("mfg-production", "Production");

            case Domain.Enums.DocumentReferenceType.CreditNote:
                return new EntryScreenDto("credit-notes", "Credit Notes");

            case Domain.Enums.DocumentReferenceType.DebitNote:
                return new EntryScreenDto("debit-notes", "Debit Notes");

            // Voucher checks run in this order and the first table holding the id decides the
            // screen. The fixed-asset postings carry their asset or repair the same way.
            case Domain.Enums.DocumentReferenceType.FixedAsset:
            case Domain.Enums.DocumentReferenceType.FixedAssetMaintenance:
            // All three reference types share these checks. For example, a FixedAsset reference
            // whose id matches a customer opens the customers screen.
            case Domain.Enums.DocumentReferenceType.Voucher:
                // Vouchers without a record are depreciation postings when the
                // description says so.
                if (id is not { } record)
                    return description.StartsWith("Depreciation", StringComparison.OrdinalIgnoreCase)
                        ? new EntryScreenDto("fixed-assets", "Fixed Assets")
                        : null;

                // The asset's own id goes into the fourth DTO argument.
                if (await _context.FixedAssets.AsNoTracking()
                        .AnyAsync(a => a.Id == record && a.CompanyId == companyId, ct))
                    return new EntryScreenDto("fixed-assets", "Fixed Assets", null, record);

                // Casting to Guid? makes FirstOrDefaultAsync return null when no repair row
                // exists, so the pattern only matches a real repair. The DTO then receives the
                // repaired asset's id, not the repair's id.
                if (await _context.FixedAssetMaintenances.AsNoTracking()
                        .Where(m => m.Id == record)
                        .Select(m => (Guid?)m.FixedAssetId)
                        .FirstOrDefaultAsync(ct) is { } repairAsset)
                    return new EntryScreenDto("fixed-assets", "Fixed Assets", null, repairAsset);

                // IgnoreQueryFilters turns off the context's global filters for this lookup, so
                // the company condition written here is the only tenant check applied.
                if (await _context.LandedCosts.IgnoreQueryFilters().AsNoTracking()
                        .AnyAsync(l => l.Id == record && l.CompanyId == companyId, ct))
                    return new EntryScreenDto("purchase-landed-cost", "Landed Cost");

                // Unlike the asset screens, the customer id goes into the third DTO argument.
                if (await _context.Customers.AsNoTracking()
                        .AnyAsync(c => c.Id == record && c.CompanyId == companyId, ct))
                    return new EntryScreenDto("customers", "Customers", record);

                if (await _context.Suppliers.AsNoTracking()
                        .AnyAsync(s => s.Id == record && s.CompanyId == companyId, ct))
                    return new EntryScreenDto("suppliers", "Suppliers");

                // Returning here skips the opening-balance rule after the switch, so a
                // voucher-like reference never reaches the chart of accounts.
                return null;

            // Unmapped reference types and a null reference fall through to the opening-balance
            // rule.
            default:
                break;
        }

        // Opening balances entered without a reference belong to the chart of accounts.
        if (type == Domain.Enums.JournalEntryType.OpeningBalance && reference == null)
            return new EntryScreenDto("chart-of-accounts", "Chart of Accounts");

        // A null result reaches Handle, which turns it into the "no screen of its own" failure.
        return null;
    }
}
