using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Products;

/// <summary>One account or item somebody entered, still waiting for approval.</summary>
public sealed record MasterAwaitingDto(
    MasterKind Kind, Guid Id, string Code, string Name,
    string EnteredBy, DateTime EnteredOn)
{
    /// <summary>
    /// Any kind other than Account is shown as "Item", so no third label ever appears.
    /// </summary>
    public string KindText => Kind == MasterKind.Account ? "Account" : "Item";
}

/// <summary>What is waiting for approval.</summary>
public sealed record GetMastersAwaitingQuery
    : IRequest<Result<IReadOnlyList<MasterAwaitingDto>>>;
