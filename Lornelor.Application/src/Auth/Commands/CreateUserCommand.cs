using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// A shop admin adds a team member (Manager, Salesman or Cashier). The username may be left
/// empty: it is then made from the email. The Result carries the new user's id.
/// </summary>
public sealed record CreateUserCommand(
    string? Username,
    string FullName,
    string? Email,
    string Password,
    UserRole Role) : IRequest<Result<Guid>>;
