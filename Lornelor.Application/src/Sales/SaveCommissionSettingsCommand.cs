/*
 * A command that carries the full commission settings to store for the current company.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public sealed record SaveCommissionSettingsCommand(SalesCommissionOptions Options) : IRequest<Result>;
