using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Sales by Product in a date range.
/// </summary>
public record GetSalesByProductQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    string? ItemGroup = null,
    Guid? MainCustomerId = null,
    Guid? BrandId = null,
    Guid? WarehouseId = null) : IRequest<Result<IReadOnlyList<SalesByProductRowDto>>>;
