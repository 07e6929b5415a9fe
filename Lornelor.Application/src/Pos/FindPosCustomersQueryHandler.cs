/*
 * Searches one company's active customers for a point-of-sale picker by name, code or phone
 * digits, and returns up to eight matches, each with the date and total of its latest posted sales
 * invoice. Phone digits are matched in memory first. The ids found there join the name and code
 * filter in SQL, and the rows that come back are checked again and ranked in memory. A second pass
 * finds each hit's latest invoice date, then one query per hit fetches that invoice's total.
 */
using Lornelor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Pos;

/// <summary>Matches by name, code, or any phone digit sequence (last digits win), scoped to one company.</summary>
public sealed class FindPosCustomersQueryHandler : IRequestHandler<FindPosCustomersQuery, Result<IReadOnlyList<PosCustomerDto>>>
{
    private readonly IApplicationDbContext _db;

    public FindPosCustomersQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Keeps only digit characters, and null becomes an empty string: "(07) 12-34" gives "071234".
    /// </summary>
    public static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    public async Task<Result<IReadOnlyList<PosCustomerDto>>> Handle(FindPosCustomersQuery request, CancellationToken ct)
    {
        // With no company in scope, the handler returns the failure result and never queries.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PosCustomerDto>>();

        var term = (request.Term ?? "").Trim();
        // Terms shorter than two characters return an empty success, not a failure.
        if (term.Length < 2) return Result.Success<IReadOnlyList<PosCustomerDto>>(Array.Empty<PosCustomerDto>());

        var lower = term.ToLowerInvariant();
        // For example, "0012345" gives a tail of "12345", and the 12 digits "441234567890" give
        // "1234567890".
        var digits = Digits(term);
        // a number typed with a country prefix is cut to its last 10 digits; shorter ones lose leading zeros
        var tail = digits.Length > 10 ? digits[^10..] : digits.TrimStart('0');

        // Phone digits can't be stripped in SQL, so a term with 3+ digits loads the id and phone of
        // every customer with a phone and matches the digits in memory; those ids go first within
        // the 500-row cap.
        var phoneIds = digits.Length >= 3 && tail.Length >= 3
            ? (await _db.Customers.AsNoTracking()
                .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive && c.Code != "WALKIN" && c.Phone != null)
                .Select(c => new { c.Id, c.Phone }).ToListAsync(ct))
                .Where(c => Digits(c.Phone).Contains(tail)).Select(c => c.Id).ToList()
            : new List<Guid>();
        // The lowercase Contains runs in SQL. Sorting phone matches first means the 500-row cap
        // cuts name and code matches before phone ones.
        var raw = await _db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive && c.Code != "WALKIN"
                        && (c.Name.ToLower().Contains(lower) || c.Code.ToLower().Contains(lower)
                            || phoneIds.Contains(c.Id)))
            .OrderByDescending(c => phoneIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Code, c.Name, c.Phone, c.OutstandingBalance, c.CreditLimit, c.IsBlocked })
            .Take(500)
            .ToListAsync(ct);

        // Rows are checked again in memory with case-insensitive comparison. Phones ending in the
        // tail rank first, then rows sort by name, and at most eight are kept.
        var hits = raw.Where(c => c.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || c.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (tail.Length >= 3 && Digits(c.Phone).Contains(tail)))
            .OrderByDescending(c => tail.Length >= 3 && Digits(c.Phone).EndsWith(tail)) // exact tail = the phone that was typed
            .ThenBy(c => c.Name).Take(8).ToList();

        var ids = hits.Select(h => h.Id).ToList();
        // Finds the latest posted, non-deleted invoice date for each hit. Hits without one get no
        // entry.
        var last = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CustomerId != null && ids.Contains(i.CustomerId.Value) && i.Status == DocumentStatus.Posted && !i.IsDeleted)
            .GroupBy(i => i.CustomerId!.Value)
            .Select(g => new { CustomerId = g.Key, On = g.Max(i => i.InvoiceDate) })
            .ToListAsync(ct);
        var lastTotals = new Dictionary<Guid, decimal>();
        foreach (var l in last)
        {
            // If several invoices share that date, the total of the most recently created one is
            // used. This runs at most eight queries.
            lastTotals[l.CustomerId] = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.CustomerId == l.CustomerId && i.InvoiceDate == l.On && i.Status == DocumentStatus.Posted && !i.IsDeleted)
                .OrderByDescending(i => i.CreatedOn).Select(i => i.TotalAmount).FirstAsync(ct);
        }
        var lastOn = last.ToDictionary(l => l.CustomerId, l => l.On);

        // A customer with no posted invoice gets null for both the last date and the last total.
        return Result.Success<IReadOnlyList<PosCustomerDto>>(hits.Select(h => new PosCustomerDto(h.Id, h.Code, h.Name, h.Phone, h.OutstandingBalance, h.CreditLimit, h.IsBlocked,
            lastOn.TryGetValue(h.Id, out var d) ? d : null, lastTotals.TryGetValue(h.Id, out var t) ? t : null)).ToList());
    }
}
