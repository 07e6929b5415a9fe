/*
 * Declares a MediatR query whose filters are all optional (null, or All for Filter), with a
 * response of a Result wrapping the export record below.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Filtered sales invoices as a CSV text file.
/// </summary>
public record ExportSalesInvoicesQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? CustomerId = null,
    string? SellerUsername = null,
    DocumentStatus? Status = null,
    string? InvoiceNumber = null,
    InvoiceListFilter Filter = InvoiceListFilter.All,
    ListFilter? Filters = null) : IRequest<Result<SalesInvoiceExportDto>>;

/// <summary>
/// Carries a file name, the CSV text and a row count for the export.
/// </summary>
public sealed record SalesInvoiceExportDto(string FileName, string CsvContent, int RowCount);
