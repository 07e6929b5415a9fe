/*
 * Warehouse data passed to callers, including the default and active flags.
 */
namespace Lornelor.Application.Features.MasterData;

public record WarehouseDto(
    Guid Id,
    string Name,
    string Code,
    string Address,
    bool IsDefault,
    bool IsActive);
