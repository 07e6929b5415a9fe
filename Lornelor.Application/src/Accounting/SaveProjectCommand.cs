using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Create or update a project for job costing. On create it reuses the company's
/// CostCentre with the project's code, or opens one. On update it keeps that cost
/// centre's code, name and active flag in step, and snapshots the customer's name.
/// </summary>
public sealed record SaveProjectCommand(
    Guid? Id,                 // null = create
    string Code,
    string Name,
    Guid? CustomerId,
    decimal ContractValue,
    decimal Budget,
    DateTime? StartDate,
    DateTime? EndDate,
    ProjectStatus Status,
    string? Notes) : IRequest<Result<Guid>>;
