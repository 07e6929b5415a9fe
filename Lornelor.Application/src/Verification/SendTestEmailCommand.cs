/*
 * Sends a test message to check the email setup through a MediatR command. Its handler checks
 * CanManageCompany, validates the target address, and then calls IEmailSender.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Verification;
 
public sealed record SendTestEmailCommand(string To) : IRequest<Result>;
 
public sealed class SendTestEmailCommandHandler : IRequestHandler<SendTestEmailCommand, Result>
{
    private readonly IEmailSender _email;
    private readonly ICurrentUserService _currentUser;
 
    public SendTestEmailCommandHandler(IEmailSender email, ICurrentUserService currentUser)
    {
        _email = email;
        _currentUser = currentUser;
    }
 
    public async Task<Result> Handle(SendTestEmailCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "test the email settings");
        if (denied is not null) return Result.Failure(denied);
 
        // The check runs on the untrimmed address, so " a@b " passes and is trimmed only when it
        // is sent.
        if (string.IsNullOrWhiteSpace(request.To) || !request.To.Contains('@'))
            return Result.Failure("Type an email address to send the test to.");
 
        var error = await _email.SendAsync(request.To.Trim(), "LORNELOR Business test email",
            "This is a test from LORNELOR Business. Notifications will come like this.", ct);
        // A null return from SendAsync counts as success; any other value becomes the failure
        // message.
        return error is null ? Result.Success() : Result.Failure(error);
    }
}
