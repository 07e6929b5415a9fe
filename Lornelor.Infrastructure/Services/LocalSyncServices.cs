using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Auth;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Infrastructure.Services;

/// <summary>Keeps the local copy of a company the central sign-in server answered with.</summary>
public sealed class LocalCompanySyncService(IApplicationDbContext db, IDeviceService device) : ILocalCompanySyncService
{
    public async Task<Company> EnsureLocalCompanyAsync(AuthCompanyResponse remoteCompany, string modifiedBy, CancellationToken cancellationToken = default)
    {
        var company = await db.Companies.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Id == remoteCompany.CompanyId, cancellationToken);
        if (company is null)
        {
            company = new Company(remoteCompany.Name, device.DeviceId, modifiedBy) { Id = remoteCompany.CompanyId };
            db.Companies.Add(company);
        }
        company.UpdateBasicInfo(remoteCompany.Name, remoteCompany.TradingName, company.Slogan, company.NTN, company.CNIC,
            company.GSTNumber, company.RegistrationNumber, modifiedBy);
        company.UpdateContactInfo(remoteCompany.Phone, remoteCompany.Mobile, remoteCompany.Email, company.Website, modifiedBy);
        await db.SaveChangesAsync(cancellationToken);
        return company;
    }
}

/// <summary>Keeps the local copy of a user the central sign-in server answered with. The password
/// stays with the central server: the local row gets a hash no password matches.</summary>
public sealed class LocalUserSyncService(IApplicationDbContext db, IPasswordHasher hasher, IDeviceService device) : ILocalUserSyncService
{
    public async Task<ApplicationUser> EnsureLocalUserAsync(AuthUserResponse remoteUser, CancellationToken cancellationToken = default)
    {
        var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == remoteUser.UserId, cancellationToken);
        if (user is null)
        {
            user = new ApplicationUser(remoteUser.Username, remoteUser.FullName, "", (UserRole)remoteUser.Role,
                hasher.HashPassword(Guid.NewGuid().ToString("N")), device.DeviceId, remoteUser.Company.CompanyId) { Id = remoteUser.UserId };
            db.Users.Add(user);
        }
        user.ChangeRole((UserRole)remoteUser.Role);
        user.UpdatePermissions(remoteUser.Permissions);
        if (remoteUser.MustChangePassword) user.RequirePasswordChange();
        await db.SaveChangesAsync(cancellationToken);
        return user;
    }
}
