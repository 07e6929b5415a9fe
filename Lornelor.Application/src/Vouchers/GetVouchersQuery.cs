/*
 * Request record for a list of voucher summaries of one kind, optionally searched, filtered and
 * paged, with the answer wrapped in a Result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Take and Skip default to 500 and 0, and CountVouchersQuery carries the same filter fields
/// without paging.
/// </summary>
public record GetVouchersQuery(
    VoucherKind Kind,
    string? Search = null,
    int Take = 500,
    ListFilter? Filters = null,
    int Skip = 0,
    VoucherKind? AlsoKind = null)
    : IRequest<Result<IReadOnlyList<VoucherSummaryDto>>>;
