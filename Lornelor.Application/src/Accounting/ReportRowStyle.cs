/*
 * Style tags for report rows, from plain detail rows to grand totals.
 */
namespace Lornelor.Application.Features.Accounting;

public enum ReportRowStyle
{
    Normal,
    Group,
    Heading,
    Subtotal,
    Total,
    Account,
    Item,
    Detail,
    Plain,
    Header,
    Source,
    GrandTotal,
}
