/*
 * Reads a list of bank accounts for display, with a shared DTO exposing the id, the name and
 * whether the account is a cash account. The query handler reads through the injected
 * IAppDbContext and always returns a successful result, which may be an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Abstractions;
using Lornelor.Domain.Entities;
using MediatR;

namespace Lornelor.Application.Features.Banking;

public record BankAccountDto(Guid Id, string Name, bool IsCash);

public record GetBankAccountsQuery() : IRequest<Result<List<BankAccountDto>>>;

public class GetBankAccountsHandler : IRequestHandler<GetBankAccountsQuery, Result<List<BankAccountDto>>>
{
    private readonly IAppDbContext _db;
    public GetBankAccountsHandler(IAppDbContext db) => _db = db;

    public async Task<Result<List<BankAccountDto>>> Handle(GetBankAccountsQuery request, CancellationToken ct)
    {
        // The projection runs in the database query, so only the three DTO columns are read. No
        // company or deletion filter is applied here.
        var list = await _db.BankAccounts
            .Select(a => new BankAccountDto(a.Id, a.Name, a.IsCash))
            .ToListAsync(ct);
        return Result<List<BankAccountDto>>.Ok(list);
    }
}
