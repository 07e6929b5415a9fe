/*
 * Validates the children requested for a composite service and turns them into ServiceComponent
 * entities. It rejects self-inclusion and child ids not found among the company's non-deleted
 * services. It also rejects any choice that would make the parent its own descendant, which it
 * detects with a breadth-first walk over existing component links using one query per level. Only
 * after all checks pass does it build one component per input, priced from the input or from the
 * child's sale price.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Services;

internal static class ServiceCompositionHelper
{
    public static async Task<Result<List<ServiceComponent>>> BuildComponentsAsync(
        IApplicationDbContext context,
        Guid companyId,
        Guid parentServiceId,
        IReadOnlyList<ServiceComponentInput> inputs,
        string deviceId,
        string userId,
        CancellationToken cancellationToken)
    {
        var components = new List<ServiceComponent>();
        // No inputs means a plain service, so an empty list is a success.
        if (inputs is null || inputs.Count == 0)
            return Result.Success(components);

        // Distinct ids are used for the lookups, but the loop at the end still creates one
        // component per input, duplicates included.
        var childIds = inputs.Select(i => i.ChildServiceId).Distinct().ToList();
        if (childIds.Contains(parentServiceId))
            return Result.Failure<List<ServiceComponent>>("A service cannot include itself as a child.");

        var children = await context.Services
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId && childIds.Contains(s.Id) && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // Example: inputs A, A, B give two distinct ids. If only A is found, 1 ≠ 2 and the request
        // fails, whether B is missing, deleted or owned by another company.
        if (children.Count != childIds.Count)
            return Result.Failure<List<ServiceComponent>>("One or more child services were not found.");

        // Walks down from the chosen children: fails when this parent is already a descendant of
        // any of them.
        var visited = new HashSet<Guid>(childIds);
        var frontier = childIds.ToList();
        var wouldFormLoop = false;
        // The walk stops when a level yields no unseen ids or as soon as a loop is found.
        while (frontier.Count > 0 && !wouldFormLoop)
        {
            var next = await context.ServiceComponents
                .AsNoTracking()
                .Where(c => frontier.Contains(c.ParentServiceId) && !c.IsDeleted)
                .Select(c => c.ChildServiceId)
                .ToListAsync(cancellationToken);
            // Example: parent P with child A, where A already contains B and B contains P. Level
            // one gives [B] and level two gives [P], so a loop is reported.
            wouldFormLoop = next.Contains(parentServiceId);
            // visited.Add returns false for ids already seen, so each service is expanded once and
            // existing cycles cannot make the walk run forever.
            frontier = next.Where(visited.Add).ToList();
        }

        if (wouldFormLoop)
            return Result.Failure<List<ServiceComponent>>("Circular service composition is not allowed.");

        var childMap = children.ToDictionary(c => c.Id);
        foreach (var input in inputs)
        {
            // The indexer cannot miss, because the count check above confirmed that every child id
            // was found.
            var child = childMap[input.ChildServiceId];
            // A null input price takes the child's current sale price, while an explicit 0 is
            // kept.
            var unitPrice = input.UnitPrice ?? child.SalePrice;
            // The first negative price fails the whole call, and no partial list is returned.
            if (unitPrice < 0)
                return Result.Failure<List<ServiceComponent>>("Child service price cannot be negative.");

            components.Add(new ServiceComponent(
                parentServiceId,
                child.Id,
                child.Name,
                unitPrice,
                deviceId,
                userId));
        }

        return Result.Success(components);
    }
}
