/*
 * Converts a Service entity to a ServiceDto, copying its fields and listing components ordered by
 * child name. Callers must load Components first, as the query handlers do with Include.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Services;

internal static class ServiceDtoMapper
{
    public static ServiceDto ToDto(Service entity)
    {
        return new ServiceDto(
            entity.Id,
            entity.Name,
            entity.Description,
            entity.SalePrice,
            entity.IsActive,
            entity.IsComposite,
            entity.Components
                .OrderBy(c => c.ChildServiceName)
                .Select(c => new ServiceComponentDto(c.ChildServiceId, c.ChildServiceName, c.UnitPrice))
                .ToList());
    }
}
