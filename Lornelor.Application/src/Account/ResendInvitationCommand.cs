using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// Send a fresh code to someone who's been invited already and hasn't
/// answered, without naming their businesses and roles all over again.
/// Old codes stop working; see <see cref="Invitations.SendAsync"/>.
/// </summary>
public sealed record ResendInvitationCommand(Guid PersonId) : IRequest<Result<InvitationSentDto>>;
