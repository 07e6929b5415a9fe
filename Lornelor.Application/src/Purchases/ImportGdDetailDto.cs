/*
 * Holds the full details of one import record as an immutable positional record, pairing the
 * nested ImportGdInput and ImportGdCostingDto with bill figures.
 */
using System.Text.Json;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Abstractions;
using Lornelor.Domain.Entities;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// CancelReason is the only nullable member, and as a sealed record two instances are equal when
/// all seven values match.
/// </summary>
public sealed record ImportGdDetailDto(
    Guid Id,
    ImportGdStatus Status,
    string BillNumber,
    decimal BillPaid,
    ImportGdInput Gd,
    ImportGdCostingDto Costing,
    string? CancelReason);
