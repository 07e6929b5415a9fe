/*
 * Holds one row of a sales-by-tax-rate report, whose total adds value and both taxes.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Reporting;

public sealed record SalesByTaxRateRowDto(string Rate, decimal RatePercent, int Invoices, decimal Value, decimal SalesTax, decimal FurtherTax)
{
    public decimal Total => Value + SalesTax + FurtherTax;
    /// <summary>
    /// Gives "none" for the untaxed row, otherwise the invariant percent with up to two decimals,
    /// so 17.50 becomes "17.5".
    /// </summary>
    public string Key => Rate == "No tax" ? "none" : RatePercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
