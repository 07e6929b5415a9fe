using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Verified mirrors SignsInWithEmail. MustVerify is false for LORNELOR support even when it is
/// unverified.
/// </summary>
public sealed record MyEmailDto(string Email, bool Verified, bool MustVerify);

/// <summary>Where the signed-in person's email stands — for checking whether staff still have to put one in.</summary>
public sealed record GetMyEmailQuery : IRequest<Result<MyEmailDto>>;

public sealed class GetMyEmailQueryHandler : IRequestHandler<GetMyEmailQuery, Result<MyEmailDto>>
{
  private readonly IApplicationDbContext _db;
  private readonly ICurrentUserService _me;
  public GetMyEmailQueryHandler(IApplicationDbContext db, ICurrentUserService me) { _db = db; _me = me; }

  public async Task<Result<MyEmailDto>> Handle(GetMyEmailQuery request, CancellationToken ct)
  {
    if (_me.UserId is not { } id) return Result.Failure<MyEmailDto>("Sign in again.");
    // A deleted sign-in is answered like a missing one, so the caller is told to sign in again.
    var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id && !u.IsDeleted, ct);
    if (user == null) return Result.Failure<MyEmailDto>("Sign in again.");
    // MustVerify: a sign-in that doesn't sign in with its email yet, except LORNELOR support.
    return Result.Success(new MyEmailDto(user.Email, user.SignsInWithEmail, !user.SignsInWithEmail && !user.IsLornelorSupport));
  }
}
