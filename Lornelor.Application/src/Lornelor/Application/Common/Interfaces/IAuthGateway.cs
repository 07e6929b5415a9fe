/*
 * Remote sign-in and registration gateway; IsEnabled tells callers whether it may be used, and
 * each call reports success or failure through a Result.
 */
using Lornelor.Shared.Auth;

namespace Lornelor.Application.Common.Interfaces;

public interface IAuthGateway
{
    bool IsEnabled { get; }
    Task<Result<AuthUserResponse>> LoginAsync(string username, string password, CancellationToken cancellationToken = default);
    Task<Result<AuthRegisterResponse>> RegisterAsync(AuthRegisterRequest request, CancellationToken cancellationToken = default);
}
