/*
 * A MediatR request for sales totals per salesperson over an optional date range.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

public sealed record SalesBySalespersonRowDto(
    Guid? SalesmanId,
    string Name,
    int Invoices,
    int Customers,
    decimal NetSales,
    decimal CostOfGoodsSold,
    decimal SalesTax = 0m)
{
    /// <summary>
    /// Sales tax is left out: net 1000 and cost 600 give 400, whatever SalesTax holds.
    /// </summary>
    public decimal GrossProfit { get => NetSales - CostOfGoodsSold; }
}

public sealed record GetSalesBySalespersonQuery(DateTime? FromDate = null, DateTime? ToDate = null)
    : IRequest<Result<IReadOnlyList<SalesBySalespersonRowDto>>>;
