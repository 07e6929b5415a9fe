/*
 * Declares the request and result records for a person's own invitations: a query with no fields
 * that returns a list of MyInvitationDto, and a command that accepts one invitation by its Guid
 * and returns an InvitationAcceptedDto carrying a message and business lists.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth;

public sealed record MyInvitationDto(Guid Id, string Group, string InvitedBy, string Businesses, bool IsVisiting, DateTime? AccessUntil, DateTime OpenUntilUtc);

public sealed record InvitationAcceptedDto(string Message, IReadOnlyList<BusinessOption> Businesses, IReadOnlyList<Guid> NewBusinessIds);

public sealed record MyGroupDto(Guid ClientId, string Group, string? Businesses, bool CanLeave);

public sealed record GetMyInvitationsQuery : IRequest<Result<IReadOnlyList<MyInvitationDto>>>;

public sealed record AcceptInvitationCommand(Guid Id) : IRequest<Result<InvitationAcceptedDto>>;
