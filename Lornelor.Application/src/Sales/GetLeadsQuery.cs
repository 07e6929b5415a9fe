/*
 * Lists the current company's leads, or only those still open, for a pipeline view. The filtered
 * query runs untracked in the database, then each row is mapped in memory to a LeadDto, including
 * its activity history parsed from JSON.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>Every lead in the company — the pipeline list. Soonest follow-ups first.</summary>
public sealed record GetLeadsQuery(bool OpenOnly = false)
    : IRequest<Result<IReadOnlyList<LeadDto>>>;

public sealed class GetLeadsQueryHandler
    : IRequestHandler<GetLeadsQuery, Result<IReadOnlyList<LeadDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetLeadsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<LeadDto>>> Handle(
        GetLeadsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<LeadDto>>();

        var query = _db.Leads.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted);
        // Open means any status other than Won or Lost.
        if (request.OpenOnly)
            query = query.Where(l => l.Status != LeadStatus.Won
                                  && l.Status != LeadStatus.Lost);

        // Leads with no follow-up sort as DateTime.MaxValue, so they come after all dated ones;
        // ties go newest-created first, and at most 2000 rows come back.
        var rows = await query
            .OrderBy(l => l.NextFollowUp ?? DateTime.MaxValue)
            .ThenByDescending(l => l.CreatedOn)
            .Take(2000)
            .ToListAsync(ct);

        // Mapping runs after ToListAsync, so the JSON is parsed in C#; a JSON null history becomes
        // an empty list.
        return Result.Success<IReadOnlyList<LeadDto>>(rows.Select(l => new LeadDto(
            l.Id, l.Name, l.CompanyName, l.Phone, l.Email, l.City, l.Source,
            l.Status, l.ExpectedValue, l.AssignedTo, l.NextFollowUp, l.Notes,
            l.LostReason, l.CustomerId,
            JsonSerializer.Deserialize<List<LeadActivity>>(l.ActivitiesJson)
                ?? new List<LeadActivity>(),
            l.CreatedOn)).ToList());
    }
}
