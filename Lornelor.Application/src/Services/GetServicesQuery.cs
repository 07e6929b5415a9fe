/*
 * MediatR query listing services as DTOs; by default it includes inactive ones.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Services;

public record GetServicesQuery(bool ActiveOnly = false) : IRequest<Result<IReadOnlyList<ServiceDto>>>;
