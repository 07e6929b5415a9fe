using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Set a new password with the code that was emailed. Anonymous.
/// </summary>
public sealed record ResetForgottenPasswordCommand(
    string ShopCode,
    string Username,
    string Code,
    string NewPassword) : IRequest<Result>;
