using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Import;

internal static partial class VoucherImport
{
    /// <summary>One resolved party, either a customer or a supplier.</summary>
    private sealed record PartyRef(Guid Id, string Code, string Name, bool IsCustomer)
    {
        /// <summary>Readable label: role, code and name.</summary>
        public string Label => $"{(IsCustomer ? "customer" : "supplier")} {Code} {Name}";
    }

    /// <summary>One account leg of an imported voucher.</summary>
    private sealed record JournalLine(
        PlannedRow Row, Guid AccountId, PartyRef? Party, decimal Debit, decimal Credit, string Narration)
    {
        /// <summary>The head amount, whichever side it posted.</summary>
        public decimal Amount => Debit > 0 ? Debit : Credit;
    }

    /// <summary>Fetches the live, non-deleted chart of accounts for the company.</summary>
    private static async Task<List<VoucherImport.Account>> LoadAccountsAsync(
        Guid companyId, IApplicationDbContext db, CancellationToken ct)
    {
        // Inactive accounts are still loaded, with IsActive carried along; only deleted ones and
        // other companies' accounts are left out. AsNoTracking and the narrow projection keep this
        // a read-only fetch of six columns.
        var rows = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.IsGroup, a.IsActive, a.ParentAccountId })
            .ToListAsync(ct);
        // The Account records are built in memory, after the query has run.
        return rows.Select(a => new VoucherImport.Account(a.Id, a.Code, a.Name, a.IsGroup, a.IsActive, a.ParentAccountId)).ToList();
    }
}
