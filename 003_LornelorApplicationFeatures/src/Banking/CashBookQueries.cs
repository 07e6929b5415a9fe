using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Abstractions;
using Lornelor.Domain.Enums;
using MediatR;
namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Amount is the linked journal entry's TotalDebit.
/// </summary>
public record CashbookEntryDto(Guid Id, string EntryNumber, DateTime EntryDate, string Description, string? ReferenceNumber, decimal Amount);

public record GetLiabilityAccountsQuery() : IRequest<Result<List<LiabilityAccountDto>>>;
public record LiabilityAccountDto(Guid Id, string Code, string Name);

public class GetLiabilityAccountsHandler : IRequestHandler<GetLiabilityAccountsQuery, Result<List<LiabilityAccountDto>>>
{
    private readonly IAppDbContext _db;
    public GetLiabilityAccountsHandler(IAppDbContext db) => _db = db;

    public async Task<Result<List<LiabilityAccountDto>>> Handle(GetLiabilityAccountsQuery request, CancellationToken ct)
    {
        // Ordered by account code.
        var list = await _db.Accounts
            .Where(a => a.AccountType == AccountType.Liability)
            .OrderBy(a => a.Code)
            .Select(a => new LiabilityAccountDto(a.Id, a.Code, a.Name))
            .ToListAsync(ct);
        return Result<List<LiabilityAccountDto>>.Ok(list);
    }
}

public record GetCashbookEntriesQuery() : IRequest<Result<List<CashbookEntryDto>>>;

public class GetCashbookEntriesHandler : IRequestHandler<GetCashbookEntriesQuery, Result<List<CashbookEntryDto>>>
{
    private readonly IAppDbContext _db;
    public GetCashbookEntriesHandler(IAppDbContext db) => _db = db;

    public async Task<Result<List<CashbookEntryDto>>> Handle(GetCashbookEntriesQuery request, CancellationToken ct)
    {
        var list = await _db.CashbookEntries
            .Select(e => new CashbookEntryDto(e.Id, e.EntryNumber, e.EntryDate, e.Description, e.ReferenceNumber, e.JournalEntry!.TotalDebit))
            .OrderBy(e => e.EntryDate)
            .ToListAsync(ct);
        return Result<List<CashbookEntryDto>>.Ok(list);
    }
}
