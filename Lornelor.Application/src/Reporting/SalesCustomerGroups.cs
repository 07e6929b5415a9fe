using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Resolves the "real" customer behind a sales invoice. Invoices can post to a
/// customer that is a sub-customer branch of a main account; for those the real
/// account is the branch's PARENT. Screens group by the real account and show
/// member counts.
/// </summary>
internal sealed class SalesCustomerGroups
{
    public const string WalkIn = "Walk-in / Cash";

    private readonly Dictionary<Guid, Invoice> _invoices;
    private readonly Dictionary<Guid, Party> _customers;

    private SalesCustomerGroups(Dictionary<Guid, Invoice> invoices, Dictionary<Guid, Party> customers)
    {
        _invoices = invoices;
        _customers = customers;
    }

    public static async Task<SalesCustomerGroups> LoadAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<Guid> invoiceIds, CancellationToken ct)
    {
        // An empty id list skips the invoice query, so every invoice then resolves to Guid.Empty.
        var invoices = invoiceIds.Count == 0
            ? new Dictionary<Guid, Invoice>()
            : await db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && invoiceIds.Contains(i.Id))
                .Select(i => new { i.Id, i.CustomerId, i.CustomerName })
                .ToDictionaryAsync(i => i.Id, i => new Invoice(i.CustomerId, i.CustomerName), ct);
        // Loads every customer of the company, not only those on these invoices, so member counts
        // include branches that have no invoices here.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .Select(c => new Party(c.Id, c.Code, c.Name, c.ParentCustomerId))
            .ToDictionaryAsync(c => c.Id, ct);
        return new SalesCustomerGroups(invoices, customers);
    }

    /// <summary>The invoice's real account (branch parent if its customer is a sub), or Guid.Empty.</summary>
    public Guid MainOf(Guid invoiceId)
    {
        if (!_invoices.TryGetValue(invoiceId, out var inv) || inv.CustomerId is null || inv.CustomerId == Guid.Empty)
            return Guid.Empty;
        var cid = inv.CustomerId.Value;
        // Only one parent level is followed. A customer missing from the loaded set resolves to
        // its own id.
        return _customers.TryGetValue(cid, out var c) && c.ParentId is { } pid && pid != Guid.Empty
            ? pid
            : cid;
    }

    /// <summary>(code, name, member count) of the real account; member count = 1 + sub-branches count.</summary>
    public (string Code, string Name, int Members) Describe(Guid mainId, Guid anyInvoiceId)
    {
        // Guid.Empty is the walk-in bucket and reports zero members.
        if (mainId == Guid.Empty)
            return ("", WalkIn, 0);
        // Counted before the lookup. For example, a main account with two branches gives 3, even
        // when the main account itself is not loaded.
        var members = 1 + _customers.Values.Count(c => c.ParentId == mainId);
        if (_customers.TryGetValue(mainId, out var main))
            return (main.Code, main.Name, members);
        // Walk-in invoices carry the sale name in customer_name.
        var fallback = _invoices.TryGetValue(anyInvoiceId, out var inv) && !string.IsNullOrWhiteSpace(inv.CustomerName)
            ? inv.CustomerName
            : WalkIn;
        return ("", fallback, members);
    }

    private sealed record Invoice(Guid? CustomerId, string? CustomerName);
    private sealed record Party(Guid Id, string Code, string Name, Guid? ParentId);
}
