/*
 * Defines the request for a paged, sorted and filtered list of sales invoices, answered with a
 * PagedResult of list item DTOs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Queries;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// By default this asks for page 1 of 20 rows, sorted descending, using the All filter and no date,
/// customer, seller, status or number limits.
/// </summary>
public record GetSalesInvoicesQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? CustomerId = null,
    string? SellerUsername = null,
    Lornelor.Domain.Enums.DocumentStatus? Status = null,
    string? InvoiceNumber = null,
    int Page = 1,
    int PageSize = 20,
    string? SortBy = null,
    bool SortDescending = true,
    InvoiceListFilter Filter = InvoiceListFilter.All,
    ListFilter? Filters = null) : IRequest<Result<PagedResult<SalesInvoiceListItemDto>>>;
