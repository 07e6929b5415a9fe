using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Takes the 6-digit code from an invitation email, typed against the email it was sent to, and
/// sets the invited person's first password. Anonymous. The Result carries the welcome message.
/// </summary>
public sealed record AcceptInvitationByCodeCommand(string Email, string Code, string NewPassword)
    : IRequest<Result<string>>;

/// <summary>The invited person says no to the invitation with this id.</summary>
public sealed record DeclineInvitationCommand(Guid Id) : IRequest<Result>;

/// <summary>The caller's own groups, for the group list.</summary>
public sealed record GetMyGroupsQuery : IRequest<Result<IReadOnlyList<MyGroupDto>>>;

/// <summary>The caller stops working in the group with this id (their access there ends).</summary>
public sealed record LeaveGroupCommand(Guid ClientId) : IRequest<Result>;
