// Stand-in for LORNELOR's central sign-in server, used only when AuthGateway:Enabled is set. It keeps
// its own users and their businesses in a JSON file (setting AuthGateway:StandInStore, default
// data/central-auth.json): RegisterAsync adds a user (with its role's standard permissions) and a new business, LoginAsync checks the password.
using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Options;
using Lornelor.Shared.Auth;
using Microsoft.Extensions.Configuration;

namespace Lornelor.Stubs;

public sealed class CentralAuthStandIn(IConfiguration configuration, IPasswordHasher hasher) : IAuthGateway
{
    sealed record StoredUser(AuthUserResponse User, string PasswordHash);

    static readonly SemaphoreSlim Gate = new(1, 1);

    string StorePath => configuration[$"{AuthGatewayOptions.SectionName}:StandInStore"] ?? Path.Combine("data", "central-auth.json");

    public bool IsEnabled => configuration.GetValue<bool>($"{AuthGatewayOptions.SectionName}:Enabled");

    public async Task<Result<AuthUserResponse>> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        var users = await ReadAsync(cancellationToken);
        var found = users.FirstOrDefault(u => string.Equals(u.User.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
        return found is not null && hasher.VerifyPassword(found.PasswordHash, password)
            ? Result.Success(found.User)
            : Result.Failure<AuthUserResponse>("The username or password isn't right.");
    }

    public async Task<Result<AuthRegisterResponse>> RegisterAsync(AuthRegisterRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            return Result.Failure<AuthRegisterResponse>("Enter a username and a password.");
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var users = await ReadAsync(cancellationToken);
            var username = request.Username.Trim().ToLowerInvariant();
            if (users.Any(u => u.User.Username == username))
                return Result.Failure<AuthRegisterResponse>("That username is taken.");
            var company = new AuthCompanyResponse(Guid.NewGuid(), request.CompanyName ?? request.FullName, null, null,
                request.Mobile, request.Email, null, null, "Pakistan", "PKR", "Rs");
            var user = new AuthUserResponse(Guid.NewGuid(), username, request.FullName, request.Role,
                Lornelor.Domain.Entities.UserPermissions.GetDefaultPermissions((Lornelor.Domain.Enums.UserRole)request.Role), false, company);
            users.Add(new StoredUser(user, hasher.HashPassword(request.Password)));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StorePath))!);
            await File.WriteAllTextAsync(StorePath, JsonSerializer.Serialize(users), cancellationToken);
            return Result.Success(new AuthRegisterResponse(user.UserId, user.Username, user.FullName, company));
        }
        finally { Gate.Release(); }
    }

    async Task<List<StoredUser>> ReadAsync(CancellationToken ct) =>
        File.Exists(StorePath)
            ? JsonSerializer.Deserialize<List<StoredUser>>(await File.ReadAllTextAsync(StorePath, ct)) ?? []
            : [];
}
