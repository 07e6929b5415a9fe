/*
 * Defines a parameterless MediatR query whose result carries a read-only list of setup steps, each
 * with a done flag and route.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company;

public sealed record SetupStepDto(string Key, string Title, string Hint, bool Done, string Route);

public sealed record GetSetupChecklistQuery() : IRequest<Result<IReadOnlyList<SetupStepDto>>>;
