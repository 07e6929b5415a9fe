/*
 * Makes sure a user received from the auth service exists locally, and returns the
 * ApplicationUser.
 */
using Lornelor.Domain.Entities;
using Lornelor.Shared.Auth;

namespace Lornelor.Application.Common.Interfaces;

public interface ILocalUserSyncService
{
    Task<ApplicationUser> EnsureLocalUserAsync(AuthUserResponse remoteUser, CancellationToken cancellationToken = default);
}
