using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Licensing;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

public sealed partial class AddAccountBusinessCommandHandler
{
    /// <summary>
    /// Only the group's owner adds a business, and only within what the group's licence keys pay for,
    /// as the licence server answers for them now. The new business gets its own code, the industry
    /// chosen, and the same starter data as every new company (chart of accounts, a warehouse, a unit).
    /// </summary>
    public async Task<Result<AccountBusinessDto>> Handle(AddAccountBusinessCommand request, CancellationToken ct)
    {
        var name = request.Name?.Trim() ?? "";
        if (name.Length == 0)
            return Result.Failure<AccountBusinessDto>("Type the new business's name.");
        if (name.Length > 200)
            return Result.Failure<AccountBusinessDto>("The business's name can be up to 200 letters.");

        if (CurrentCompanyAccessor.ClientId is not { } clientId)
            return Result.Failure<AccountBusinessDto>("This business isn't in a group yet.");
        if (!_me.IsOwner)
            return Result.Failure<AccountBusinessDto>("Only the group's owner can add a business.");

        var client = await _db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId && !c.IsDeleted, ct);
        if (client is null)
            return Result.Failure<AccountBusinessDto>("Group not found.");

        var lower = name.ToLower();
        if (await _db.Companies.AnyAsync(c => c.ClientId == clientId && !c.IsDeleted && c.Name.ToLower() == lower, ct))
            return Result.Failure<AccountBusinessDto>($"There's already a business called {name} in this group.");

        // The group may run as many businesses as its keys allow, read live; a server that can't be
        // reached, or a key it didn't issue, allows none.
        var licenses = await AccountLicense.TotalsAsync(_db, _licenses, clientId, ct);
        var running = await _db.Companies.CountAsync(c => c.ClientId == clientId && !c.IsDeleted, ct);
        if (running >= licenses.Businesses)
            return Result.Failure<AccountBusinessDto>(licenses.Notice is { Length: > 0 } notice
                ? notice
                : licenses.Businesses == 0
                    ? "LORNELOR couldn't confirm your licence, so no business can be added. Check your licence in Account, or ask LORNELOR support."
                    : $"Your licence covers {licenses.Businesses} business{(licenses.Businesses == 1 ? "" : "es")}, and the group has {running}. Buy another business on your licence first.");

        var by = _me.UserId?.ToString() ?? _me.Username ?? "system";
        var company = new Domain.Entities.Company(name, _device.DeviceId, by);
        company.JoinClient(clientId);
        company.SetCode(await ShopCodes.GenerateAsync(_db, name, ct));
        if (request.Industry != CompanyIndustry.None)
            company.SetIndustry(request.Industry, by);
        _db.Companies.Add(company);
        await _db.SaveChangesAsync(ct);

        await ShopStarter.AddAsync(_db, _accounting, company.Id, by, ct);

        await _audit.LogAsync("Account", "Business", company.Id, AuditAction.Create,
            $"Business {company.Name} added to the group {client.Name}", cancellationToken: ct);

        return Result.Success(new AccountBusinessDto(company.Id, company.Name, company.Code ?? "", IManage: true));
    }
}
