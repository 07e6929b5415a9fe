// The second copy that stood in CashBookQueries.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Abstractions;
using Lornelor.Domain.Enums;
using MediatR;
namespace Lornelor.Application.Features.Banking;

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

