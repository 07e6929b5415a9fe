using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// The underlying documents behind a Sales / Purchases report total drilldown.
/// </summary>
public sealed record GetTaxReportDocumentsQuery(
	bool Sales,
	bool ByScenario,
	string Key,
	DateTime? FromDate = null,
	DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<TaxReportDocumentRowDto>>>;

public sealed record TaxReportDocumentRowDto(
	Guid DocumentId, DateTime Date, string Number, string PartyName,
	decimal Value, decimal SalesTax, decimal FurtherTax)
{
	/// <summary>
	/// Computed on read, so it always equals the three parts; no rounding is applied here.
	/// </summary>
	public decimal Total => Value + SalesTax + FurtherTax;
}
