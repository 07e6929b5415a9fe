/*
 * Carries one report row per scenario, with Total computed on each read as Value plus SalesTax,
 * e.g. 100 plus 17 gives 117.
 */
namespace Lornelor.Application.Features.Reporting;

public sealed record ByScenarioRowDto(
    string ScenarioId,
    string Title,
    int Documents,
    decimal Value,
    decimal SalesTax)
{
    public decimal Total => Value + SalesTax;
}
