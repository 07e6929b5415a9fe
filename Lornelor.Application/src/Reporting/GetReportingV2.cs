/*
 * Declares MediatR requests for three reports, sales by tax rate, sales by scenario and purchases
 * by scenario, each taking an optional date range and answering with a Result-wrapped read-only
 * list.
 */
using MediatR;

using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

public sealed record GetSalesByTaxRateQuery(DateTime? FromDate = null, DateTime? ToDate = null)
    : IRequest<Result<IReadOnlyList<SalesByTaxRateRowDto>>>;

public sealed record GetSalesByScenarioQuery(DateTime? FromDate = null, DateTime? ToDate = null)
    : IRequest<Result<IReadOnlyList<ByScenarioRowDto>>>;

public sealed record GetPurchasesByScenarioQuery(DateTime? FromDate = null, DateTime? ToDate = null)
    : IRequest<Result<IReadOnlyList<ByScenarioRowDto>>>;

/// <summary>
/// Holds one document line's quantity, value and tax amounts, tied to its document, product and
/// scenario.
/// </summary>
internal sealed record TaxedLine(
    Guid DocumentId,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    decimal Value,
    decimal RatePercent,
    bool Taxed,
    decimal SalesTax,
    decimal FurtherTax,
    string ScenarioId);
