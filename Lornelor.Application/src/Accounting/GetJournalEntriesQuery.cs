/*
 * Returns the newest journal entries of the current tenant's company, each with its debit and
 * credit totals. The handler gets the company from TenantScope, loads at most Limit non-deleted
 * entries newest first with their lines, and sums the lines in memory.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting;

public record GetJournalEntriesQuery(int Limit = 50)
    : IRequest<Result<IReadOnlyList<JournalEntryDto>>>;

public sealed class GetJournalEntriesQueryHandler
    : IRequestHandler<GetJournalEntriesQuery, Result<IReadOnlyList<JournalEntryDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetJournalEntriesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<JournalEntryDto>>> Handle(GetJournalEntriesQuery request, CancellationToken cancellationToken)
    {
        // Without a company id no query runs, and the missing-company result is returned instead.
        if (!TenantScope.TryGetCompanyId(out Guid companyId)) return TenantScope.MissingCompany<IReadOnlyList<JournalEntryDto>>();

        var entries = await _context.JournalEntries
            .AsNoTracking()
            .Where(j => j.CompanyId == companyId && !j.IsDeleted)
            .OrderByDescending(j => j.EntryDate)
            .Take(request.Limit)
            .Include(j => j.Lines)
            .ToListAsync(cancellationToken);

        var dtos = entries.Select(j => new JournalEntryDto(
            j.Id,
            j.EntryNumber,
            j.EntryDate,
            j.Description,
            j.Lines.Sum(l => l.DebitAmount),
            j.Lines.Sum(l => l.CreditAmount)
        )).ToList();

        return Result.Success<IReadOnlyList<JournalEntryDto>>(dtos);
    }
}
