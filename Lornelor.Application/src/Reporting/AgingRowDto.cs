/*
 * Carries one party's aging-report row: its identity, amounts bucketed by age from current to over
 * ninety days, and a total.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

public record AgingRowDto(
    Guid PartyId,
    string Code,
    string Name,
    decimal Current,
    decimal Days1To30,
    decimal Days31To60,
    decimal Days61To90,
    decimal Days90Plus,
    decimal Total);
