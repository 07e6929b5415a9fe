/*
 * Handles the sample-data removal command by checking permission and tenant scope, then treating
 * products, customers and suppliers in turn. For each kind it loads the matching records, collects
 * their ids, and runs one query per referencing table for the distinct ids in use. A loop then
 * either soft-deletes each record or adds its name to a shared kept list. A shared counter decides
 * whether the changes are saved and audited.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company;

/// <summary>Removes seeded SAMPLE master data — entities whose code starts with "DEMO-" — that are NOT referenced by any
/// transaction and carry no outstanding balance. In-use records are skipped and listed; nothing else is touched.</summary>
public sealed class RemoveSampleDataCommandHandler : IRequestHandler<RemoveSampleDataCommand, Result<RemoveSampleDataResult>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly IAuditService _audit;

    public RemoveSampleDataCommandHandler(IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    {
        _db = db;
        _me = me;
        _audit = audit;
    }

    public async Task<Result<RemoveSampleDataResult>> Handle(RemoveSampleDataCommand request, CancellationToken ct)
    {
        // The permission check runs first, and a non-null denial message ends the handler before
        // any query runs.
        var captainDeny = PermissionGuard.Deny(_me, "CanManageCompany", "remove sample data");
        if (captainDeny != null) return Result.Failure<RemoveSampleDataResult>(captainDeny);
        // If the tenant scope has no company id, a missing-company failure is returned.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<RemoveSampleDataResult>();
        // Uses the user id as a string when present, otherwise the username; this value is stamped
        // on ModifiedBy and passed to SaveChangesAsync.
        var by = _me.UserId?.ToString() ?? _me.Username;
        var kept = new List<string>();
        var removed = 0;

        // ---- Products ----
        var products = await _db.Products.Where(p => p.CompanyId == companyId && !p.IsDeleted && p.Code.StartsWith("DEMO-")).ToListAsync(ct);
        var productIds = products.Select(p => p.Id).ToList();
        // Membership is tested in memory against these id lists; with products A and B where only
        // A appears on a sales line, sold is [A] and B can be removed.
        var stocked = await _db.StockLedgerEntries.Where(e => productIds.Contains(e.ProductId)).Select(e => e.ProductId).Distinct().ToListAsync(ct);
        var sold = await _db.SalesInvoiceLines.Where(l => productIds.Contains(l.ProductId)).Select(l => l.ProductId).Distinct().ToListAsync(ct);
        var bought = await _db.PurchaseInvoiceLines.Where(l => productIds.Contains(l.ProductId)).Select(l => l.ProductId).Distinct().ToListAsync(ct);
        foreach (var p in products)
        {
            // Any single reference keeps the product, and its name rather than its code is
            // recorded.
            if (stocked.Contains(p.Id) || sold.Contains(p.Id) || bought.Contains(p.Id)) { kept.Add(p.Name); continue; }
            // Soft delete: the row stays and is flagged IsDeleted with a modification stamp, and
            // removed counts across all three kinds.
            p.IsDeleted = true; p.ModifiedBy = by; p.ModifiedOn = DateTime.UtcNow; removed++;
        }

        // ---- Customers ----
        var customers = await _db.Customers.Where(c => c.CompanyId == companyId && !c.IsDeleted && c.Code.StartsWith("DEMO-")).ToListAsync(ct);
        // The cast to Guid? lets Contains match the nullable CustomerId on sales invoices.
        var customerIds = customers.Select(c => (Guid?)c.Id).ToList();
        var invoicedCustomers = await _db.SalesInvoices.Where(i => customerIds.Contains(i.CustomerId)).Select(i => i.CustomerId).Distinct().ToListAsync(ct);
        foreach (var c in customers)
        {
            // Any nonzero balance of either sign keeps a customer even without invoices, so a
            // balance of -5.00 is kept.
            if (c.OutstandingBalance != 0m || invoicedCustomers.Contains(c.Id)) { kept.Add(c.Name); continue; }
            c.IsDeleted = true; c.ModifiedBy = by; c.ModifiedOn = DateTime.UtcNow; removed++;
        }

        // ---- Suppliers ----
        var suppliers = await _db.Suppliers.Where(s => s.CompanyId == companyId && !s.IsDeleted && s.Code.StartsWith("DEMO-")).ToListAsync(ct);
        var supplierIds = suppliers.Select(s => s.Id).ToList();
        var usedSuppliers = await _db.PurchaseInvoices.Where(i => supplierIds.Contains(i.SupplierId)).Select(i => i.SupplierId).Distinct().ToListAsync(ct);
        // Suppliers are also kept when any supplier payment references them.
        var paidSuppliers = await _db.SupplierPayments.Where(x => supplierIds.Contains(x.SupplierId)).Select(x => x.SupplierId).Distinct().ToListAsync(ct);
        foreach (var s in suppliers)
        {
            if (s.OutstandingBalance != 0m || usedSuppliers.Contains(s.Id) || paidSuppliers.Contains(s.Id)) { kept.Add(s.Name); continue; }
            s.IsDeleted = true; s.ModifiedBy = by; s.ModifiedOn = DateTime.UtcNow; removed++;
        }

        // When nothing was removed, neither a save nor an audit entry happens, even if records
        // were kept.
        if (removed > 0)
        {
            await _db.SaveChangesAsync(by, ct);
            // Produces a message such as "Sample data removed: 3 records; kept (in use): Widget,
            // Acme".
            await _audit.LogAsync("Company", "SampleData", companyId, Lornelor.Domain.Enums.AuditAction.Update,
                $"Sample data removed: {removed} records" + (kept.Count > 0 ? "; kept (in use): " + string.Join(", ", kept) : ""), null, null, ct);
        }

        // Success is returned even when zero records were removed.
        return Result.Success(new RemoveSampleDataResult(removed, kept));
    }
}
