/*
 * Request and result records for registering a user; the handler fills the result with the new id
 * and the temporary password.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands
{
    public record RegisterUserCommand(
        string Username,
        string MobileNumber,
        UserRole UserRole) : IRequest<Result<RegisterUserResult>>;

    public sealed record RegisterUserResult(
        Guid UserId,
        string Username,
        string TemporaryPassword);
}
