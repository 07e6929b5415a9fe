/*
 * Read models returned by the service queries: a service plus its components, each with the
 * child's id, name and unit price.
 */
namespace Lornelor.Application.Features.Services;

public record ServiceDto(
    Guid Id,
    string Name,
    string Description,
    decimal SalePrice,
    bool IsActive,
    bool IsComposite,
    IReadOnlyList<ServiceComponentDto> Components);

public record ServiceComponentDto(
    Guid ChildServiceId,
    string ChildServiceName,
    decimal UnitPrice);
