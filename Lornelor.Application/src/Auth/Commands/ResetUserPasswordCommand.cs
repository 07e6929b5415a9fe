/*
 * Request to set a user's password, by default requiring a change at next login.
 */
using MediatR;

namespace Lornelor.Application.Features.Auth.Commands
{
    public record ResetUserPasswordCommand(
        Guid UserId,
        string NewPassword,
        string ConfirmNewPassword,
        bool RequireChangeOnNextLogin = true) : IRequest<Common.Result>;
}
