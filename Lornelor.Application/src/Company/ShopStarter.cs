using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// The one place a brand-new company gets its starter data — a Main Warehouse and a Piece unit, plus the default Chart of
/// Accounts.
/// </summary>
public static class ShopStarter
{
    /// <summary>Seeds whatever the company is missing, then saves.</summary>
    public static async Task AddAsync(IApplicationDbContext db, IAccountingService accounting, Guid companyId, string by, CancellationToken ct)
    {
        // Seeding only fills in what is missing, so this is also safe for a company whose accounts
        // were already created.
        await accounting.EnsureDefaultAccountsAsync(companyId, by, ct);
        // Only non-deleted rows count, so a company whose warehouses are all deleted gets a new
        // Main Warehouse.
        if (!await db.Warehouses.AnyAsync(w => w.CompanyId == companyId && !w.IsDeleted, ct))
        {
            var warehouse = new Warehouse(companyId, "Main Warehouse", by, by);
            warehouse.Update(null, "WH-01", null, true, null, by);
            db.Warehouses.Add(warehouse);
        }
        if (!await db.Units.AnyAsync(u => u.CompanyId == companyId && !u.IsDeleted, ct))
            db.Units.Add(new ProductUnit(companyId, "Piece", "pc", by, by));
        // Saves even when nothing was added.
        await db.SaveChangesAsync(ct);
    }
}
