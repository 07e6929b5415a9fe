/*
 * Saves the outgoing email settings through a MediatR command and its handler. The handler first
 * checks the current user's CanManageCompany permission, then validates the port and the sender
 * address, then writes each value as a string under the "Email" group via ISettingsService. A
 * failed permission check or validation returns Result.Failure before any setting is written.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Verification;
 
public sealed record SaveEmailSettingsCommand(
    string Host, int Port, bool UseSsl, string UserName, string Password, string From) : IRequest<Result>;
 
public sealed class SaveEmailSettingsCommandHandler : IRequestHandler<SaveEmailSettingsCommand, Result>
{
    private readonly ISettingsService _settings;
    private readonly ICurrentUserService _currentUser;
 
    public SaveEmailSettingsCommandHandler(ISettingsService settings, ICurrentUserService currentUser)
    {
        _settings = settings;
        _currentUser = currentUser;
    }
 
    public async Task<Result> Handle(SaveEmailSettingsCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change the email settings");
        if (denied is not null) return Result.Failure(denied);
 
        // The port must be between 1 and 65535, so 0 or 70000 is rejected with a message.
        if (request.Port is < 1 || request.Port > 65535)
            return Result.Failure("The port should be a number like 587 or 465.");
        // An empty From is allowed and is stored as an empty string; a non-empty one only needs an
        // '@' somewhere in it.
        if (!string.IsNullOrWhiteSpace(request.From) && !request.From.Contains('@'))
            return Result.Failure("The 'from' address doesn't look right.");
 
        // Null text fields are stored as empty strings, and every text value except the password
        // is trimmed.
        await _settings.SetAsync("Email.Host", (request.Host ?? "").Trim(), "Email", ct);
        await _settings.SetAsync("Email.Port", request.Port.ToString(), "Email", ct);
        await _settings.SetAsync("Email.Ssl", request.UseSsl ? "true" : "false", "Email", ct);
        await _settings.SetAsync("Email.User", (request.UserName ?? "").Trim(), "Email", ct);
        await _settings.SetAsync("Email.From", (request.From ?? "").Trim(), "Email", ct);
 
        // Only overwrite the password when one was actually entered.
        if (!string.IsNullOrEmpty(request.Password))
            await _settings.SetAsync("Email.Password", request.Password, "Email", ct);
 
        return Result.Success();
    }
}
