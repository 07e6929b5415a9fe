/*
 * Declares the MediatR request for in-transit transfer rows, answered with a Result wrapping a
 * read-only list.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

public sealed record GetTransfersInTransitQuery(Guid? WarehouseId = null) : IRequest<Result<IReadOnlyList<TransferInTransitRowDto>>>;
