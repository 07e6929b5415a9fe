/*
 * Severities numbered 0 to 2, so comparing values ranks Info below Warning below Critical.
 */
namespace Lornelor.Application.Features.Dashboard.Queries;

using MediatR;
using Microsoft.EntityFrameworkCore;

public enum AlertSeverity { Info, Warning, Critical }
