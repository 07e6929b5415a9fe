using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Distribution;

/// <summary>A route the desks pick from, with the code leading — "R-07 · Old town".</summary>
public sealed record SalesRouteDto(
    Guid Id,
    string Code,
    string Name,
    string? Area,
    string? VisitDays,
    Guid? SalesmanId,
    string? SalesmanName,
    bool IsActive,
    int Shops)
{
    public string Label => $"{Code} · {Name}";
    /// <summary>
    /// List controls that show an item's text display the code-first label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record GetSalesRoutesQuery(bool ActiveOnly = false)
    : IRequest<Result<IReadOnlyList<SalesRouteDto>>>;
