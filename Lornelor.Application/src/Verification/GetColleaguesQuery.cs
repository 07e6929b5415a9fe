using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Verification;

/// <summary>One of the people this user may text, with what's needed to show a person rather than an id.</summary>
public sealed record ColleagueDto(Guid Id, string Name, string? Role, bool HasEmail)
{
    /// <summary>
    /// A null Role still shows its brackets, e.g. "Ana ()".
    /// </summary>
    public override string ToString() => $"{Name} ({Role})";
}

/// <summary>Who this user may open a conversation with.</summary>
public sealed record GetColleaguesQuery(bool WholeAccount = false) : IRequest<Result<IReadOnlyList<ColleagueDto>>>;
