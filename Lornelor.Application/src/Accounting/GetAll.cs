using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed record GetProjectsQuery : IRequest<Result<IReadOnlyList<ProjectDto>>>;

public sealed class GetProjectsQueryHandler(IApplicationDbContext db) : IRequestHandler<GetProjectsQuery, Result<IReadOnlyList<ProjectDto>>>
{
    public async Task<Result<IReadOnlyList<ProjectDto>>> Handle(GetProjectsQuery request, CancellationToken ct)
    {
        // Returns before any database query when no company is in scope.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<ProjectDto>>();

        // Profit per project: revenue (credit minus debit) and direct cost (debit minus credit), summed
        // over the journal lines tagged to the project's cost centre. A project whose centre has no lines
        // yet still appears with zero.
        var projects = await db.Projects.AsNoTracking().Where(p => p.CompanyId == companyId && !p.IsDeleted)
            .OrderBy(p => p.Code).ToListAsync(ct);

        // Scope the line query to just the centres these projects reference, then group locally.
        var centres = projects.Select(p => p.CostCentreId).ToList();
        var types = await db.ChartOfAccounts.AsNoTracking().Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToDictionaryAsync(a => a.Code, a => a.AccountType, ct);
        var tagged = await db.JournalEntryLines.AsNoTracking()
            .Where(l => l.CostCentreId != null && centres.Contains(l.CostCentreId.Value) && !l.IsDeleted)
            .Select(l => new { l.CostCentreId, l.AccountCode, l.DebitAmount, l.CreditAmount }).ToListAsync(ct);
        // A linked invoice or bill that has since been cancelled no longer counts on its project.
        var cancelled = (await db.SalesInvoices.AsNoTracking().Where(i => i.CompanyId == companyId && i.Status == DocumentStatus.Cancelled).Select(i => i.Id).ToListAsync(ct))
            .Concat(await db.PurchaseInvoices.AsNoTracking().Where(b => b.CompanyId == companyId && b.Status == DocumentStatus.Cancelled).Select(b => b.Id).ToListAsync(ct)).ToHashSet();

        return Result.Success<IReadOnlyList<ProjectDto>>(projects.Select(p =>
        {
            // Projects sharing a cost centre each report that centre's full figures.
            var mine = tagged.Where(l => l.CostCentreId == p.CostCentreId).ToList();
            // A line whose account code no longer resolves counts toward neither revenue nor cost.
            var revenue = mine.Where(l => types.GetValueOrDefault(l.AccountCode) == AccountType.Revenue).Sum(l => l.CreditAmount - l.DebitAmount);
            // Example: expense lines debiting 300 and crediting 50 give direct cost 250.
            var directCost = mine.Where(l => types.GetValueOrDefault(l.AccountCode) == AccountType.Expense).Sum(l => l.DebitAmount - l.CreditAmount);
            // A malformed DocumentsJson on any one project fails the whole list.
            return new ProjectDto(p.Id, p.Code, p.Name, p.CustomerId, p.CustomerName, p.ContractValue, p.Budget, p.StartDate, p.EndDate, p.Status, p.Notes, p.CostCentreId, ProjectStore.Documents(p.DocumentsJson).Where(d => !cancelled.Contains(d.Id)).ToList(), revenue, directCost);
        }).ToList());
    }
}
