/*
 * A request for the current company's sales commission settings.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public sealed record GetCommissionSettingsQuery : IRequest<Result<SalesCommissionOptions>>;
