/*
 * Makes sure a company received from the auth service has a local Company record, and returns that
 * record.
 */
using Lornelor.Domain.Entities;
using Lornelor.Shared.Auth;

namespace Lornelor.Application.Common.Interfaces;

public interface ILocalCompanySyncService
{
    Task<Company> EnsureLocalCompanyAsync(AuthCompanyResponse remoteCompany, string modifiedBy, CancellationToken cancellationToken = default);
}
