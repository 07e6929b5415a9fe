/*
 * Builds the account summary for the signed-in user's client group. It resolves the caller's
 * account manager, loads the client and its non-deleted companies sorted by name, then branches on
 * ownership. Non-owners see only the companies they manage, with zero counts and no dates. Owners
 * also get license totals, a count of users online now and the latest active-license expiry.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Entities.Admin;

namespace Lornelor.Application.Features.Account;

public sealed class GetAccountQueryHandler : IRequestHandler<GetAccountQuery, Result<AccountSummaryDto>>
{
    private readonly IApplicationDbContext _db;

    private readonly ICurrentUserService _currentUser;

    private readonly IDateTimeProvider _clock;

    private readonly ILicenseAccounts _licenses;

    public GetAccountQueryHandler(IApplicationDbContext db, ICurrentUserService me, IDateTimeProvider clock, ILicenseAccounts licenses)
    {
        _db = db;
        _currentUser = me;
        _clock = clock;
        _licenses = licenses;
    }

    public async Task<Result<AccountSummaryDto>> Handle(GetAccountQuery request, CancellationToken ct)
    {
        Result<AccountManager> result = await AccountManager.ForAsync(_db, _currentUser, ct);
        if (result.IsFailure)
        {
            return Result.Failure<AccountSummaryDto>(result.Error);
        }
        AccountManager m = result.Value;
        Client client = await _db.Clients.AsNoTracking().FirstOrDefaultAsync((Client c) => c.Id == m.ClientId, ct);
        if (client == null)
        {
            // An account manager whose client row is missing fails here, before any company or
            // license query runs.
            return Result.Failure<AccountSummaryDto>("Group not found.");
        }
        var companies = await _db.Companies.AsNoTracking().Where((Lornelor.Domain.Entities.Company c) => c.ClientId == (Guid?)m.ClientId && !c.IsDeleted).OrderBy((Lornelor.Domain.Entities.Company c) => c.Name)
            .Select((Lornelor.Domain.Entities.Company c) => new { c.Id, c.Name, c.Code, c.TrialEndsOn })
            .ToListAsync(ct);
        if (!m.IsOwner)
        {
            // Only companies keyed in Manages are kept; the display name becomes their names
            // joined with ", ", and the code is null.
            var managed = companies.Where(b => m.Manages.ContainsKey(b.Id)).ToList();
            return Result.Success(new AccountSummaryDto(client.Id, string.Join(", ", managed.Select(b => b.Name)), null, false, managed.Select(b => new AccountBusinessDto(b.Id, b.Name, b.Code, IManage: true)).ToList(), 0, 0, 0, null, null));
        }
        // Shifts UTC by five hours before taking the day, so 20:30 UTC counts as the next calendar
        // date when licenses are checked.
        DateTime date = _clock.UtcNow.AddHours(5.0).Date;
        AccountLicenseTotals licenses = await AccountLicense.TotalsAsync(_db, _licenses, m.ClientId, ct);
        // Works is applied in memory, after the non-deleted licenses are loaded.
        List<ClientLicense> activeLicenses = (await _db.ClientLicenses.AsNoTracking().Where((ClientLicense l) => l.ClientId == m.ClientId && !l.IsDeleted).ToListAsync(ct)).Where((ClientLicense l) => l.Works(date)).ToList();
        DateTime since = _clock.UtcNow.AddMinutes(-15.0);
        // Counts distinct users whose session is still open, was seen within the last 15 minutes,
        // belongs to one of this client's companies and whose user is not flagged
        // IsLornelorSupport.
        int onlineUsers = await _db.SignInSessions.AsNoTracking().Where((SignInSession s) => s.EndedUtc == (DateTime?)null && s.LastSeenUtc >= since && _db.Companies.Any((Lornelor.Domain.Entities.Company c) => c.Id == s.CompanyId && c.ClientId == (Guid?)m.ClientId) && !_db.Users.Any((Lornelor.Domain.Entities.ApplicationUser u) => u.Id == s.UserId && u.IsLornelorSupport))
            .Select((SignInSession s) => s.UserId)
            .Distinct()
            .CountAsync(ct);
        Guid id = client.Id;
        string name = client.Name;
        string code = client.Code;
        bool isOwner = true;
        List<AccountBusinessDto> businesses = companies.Select(b => new AccountBusinessDto(b.Id, b.Name, b.Code, IManage: true)).ToList();
        int network = licenses.Businesses;
        int users = licenses.Users;
        int online = onlineUsers;
        // Any active license without an expiry makes this null, as does having no active license;
        // otherwise it is the latest expiry.
        DateTime? between = activeLicenses.Count != 0 && !activeLicenses.Any((ClientLicense k) => !k.ExpiresOn.HasValue)
            ? activeLicenses.Max((ClientLicense k) => k.ExpiresOn)
            : null;
        return Result.Success(new AccountSummaryDto(id, name, code, isOwner, businesses, network, users, online, between, companies.Max(b => b.TrialEndsOn)));
    }
}
