using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// Withdraw an invitation that hasn't been answered yet.
/// </summary>
public sealed record CancelInvitationCommand(Guid PersonId) : IRequest<Result>;
