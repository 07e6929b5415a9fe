/*
 * Declares four MediatR report requests for purchases, each taking an optional from and to date
 * and answering with a Result that wraps a read-only list of its own row type.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using Lornelor.Application.Common;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

/// <summary>
/// A null date leaves that end of the range open.
/// </summary>
public record GetPurchasesBySupplierQuery(DateTime? FromDate = null, DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<PurchasesBySupplierRowDto>>>;

public record GetPurchasesByProductQuery(DateTime? FromDate = null, DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<PurchasesByProductRowDto>>>;

public record GetPurchaseRegisterQuery(DateTime? FromDate = null, DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<PurchaseRegisterRowDto>>>;

public record GetAdvanceTaxCollectedQuery(DateTime? FromDate = null, DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<AdvanceTaxCollectedRowDto>>>;
