using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

public sealed record SalesDetailRowDto(
    DateTime Date,
    Guid InvoiceId,
    string InvoiceNumber,
    Guid? CustomerId,
    string Customer,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    string Brand,
    string Warehouse,
    decimal Quantity,
    decimal Rate,
    decimal Value,
    decimal SalesTax)
{
    /// <summary>
    /// What the customer pays for the line: the goods' value plus the sales tax.
    /// </summary>
    public decimal Total => Value + SalesTax;
}
