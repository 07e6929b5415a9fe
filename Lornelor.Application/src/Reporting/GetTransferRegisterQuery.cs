using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

/// <summary>Transfer Register - stock moved between warehouses in a date range, optionally for one warehouse.</summary>
public sealed record GetTransferRegisterQuery(DateTime FromDate, DateTime ToDate, Guid? WarehouseId = null)
    : IRequest<Result<IReadOnlyList<TransferRegisterRowDto>>>;
