/*
 * Lists the periods a report can be compared against, from none to custom.
 */
namespace Lornelor.Application.Features.Accounting;

public enum CompareMode
{
    None,
    LastYear,
    SixMonths,
    PreviousPeriod,
    YearToDate,
    Monthly,
    ThreeMonths,
    TwelveMonths,
    Quarterly,
    ThreeYears,
    Custom,
    QoQ,
    YoY,
}
