/*
 * Gathers, for the current company, the accounts and parties a voucher import can reference. The
 * handler returns the tenant-scope failure when no company id is set; otherwise it loads postable
 * accounts through a shared helper, then customers and suppliers, each limited to non-deleted rows
 * and sorted by name.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;
public sealed record VoucherImportLists(IReadOnlyList<VoucherImportAccount> Accounts, IReadOnlyList<VoucherImportParty> Parties);
public sealed record GetVoucherImportListsQuery : IRequest<Result<VoucherImportLists>>;

public sealed class GetVoucherImportListsQueryHandler(IApplicationDbContext db) : IRequestHandler<GetVoucherImportListsQuery, Result<VoucherImportLists>>
{
    public async Task<Result<VoucherImportLists>> Handle(GetVoucherImportListsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<VoucherImportLists>();

        // جميع الحسابات القابلة للقيد ضمن الشركة الحالية
        var accounts = await VoucherImport.PostableAccountsAsync(db, companyId, ct);

        // العملاء والموردون ضمن الشركة الحالية
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .OrderBy(c => c.Name)
            .Select(c => new VoucherImportParty(c.Code, c.Name, true))
            .ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Select(s => new VoucherImportParty(s.Code, s.Name, false))
            .ToListAsync(ct);

        // Customers come first and suppliers follow, so names are sorted only within each group;
        // the boolean set in each projection marks customers true and suppliers false.
        return Result.Success(new VoucherImportLists(accounts, customers.Concat(suppliers).ToList()));
    }
}
