/*
 * Defines the item group list shape, whose section head and status label are derived from its two
 * flags, and the query that asks for it.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

// ===== Queries =====

public record ItemGroupDto(
    Guid Id,
    string Name,
    bool IsService,
    string Description,
    bool IsActive,
    int ItemCount)
{
    /// <summary>Section head this group sits under on the list.</summary>
    public string Head => IsService ? "Services" : "Products";

    public string StatusLabel => IsActive ? "Active" : "Inactive";
}

/// <summary>
/// Carries no parameters; wrapping the list in Result lets a handler return a failure instead of
/// items.
/// </summary>
public record GetItemGroupsQuery : IRequest<Result<IReadOnlyList<ItemGroupDto>>>;
