/*
 * Declares the supplier statement query, whose optional From and To bounds default to null.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

public record GetSupplierStatementQuery(Guid SupplierId, DateTime? From = null, DateTime? To = null)
    : IRequest<Result<IReadOnlyList<PartyStatementLineDto>>>;
