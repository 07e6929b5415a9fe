/*
 * Declares a request for current stock whose WarehouseId defaults to null, answered with a Result
 * wrapping a read-only list of CurrentStockDto. Its handler keeps the injected application
 * database context in a field.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

public record GetCurrentStockQuery(Guid? WarehouseId = null) : IRequest<Result<IReadOnlyList<CurrentStockDto>>>;

public sealed partial class GetCurrentStockQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetCurrentStockQuery, Result<IReadOnlyList<CurrentStockDto>>>
{
    private readonly IApplicationDbContext _context = context;
}
