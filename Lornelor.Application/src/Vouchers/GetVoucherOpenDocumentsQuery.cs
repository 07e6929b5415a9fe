/*
 * Declares a MediatR request asking for one party's open documents for a given voucher kind,
 * returned as a result-wrapped read-only list.
 */
namespace Lornelor.Application.Features.Vouchers;

using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

/// <summary>
/// EditingVoucherId defaults to null and IncludeOpening to false, so callers may supply just the
/// kind and party.
/// </summary>
public record GetVoucherOpenDocumentsQuery(VoucherKind Kind, Guid PartyId, Guid? EditingVoucherId = null, bool IncludeOpening = false)
    : IRequest<Result<IReadOnlyList<VoucherOpenDocumentDto>>>;
