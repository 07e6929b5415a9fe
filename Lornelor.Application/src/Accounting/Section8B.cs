using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Accounting;

/// <summary>One month of the s.8B analysis: output and input tax, the adjustable and disallowed
/// input, the tax payable and the minimum.</summary>
public sealed record Section8BMonth(
    DateTime Month,
    decimal Output,
    decimal Input,
    decimal Adjustable,
    decimal Disallowed,
    decimal Payable,
    decimal Minimum)
{
    /// <summary>
    /// The month name follows the current thread culture, so the same Month reads differently under
    /// another locale. Only month and year are shown, so any day or time in Month is dropped.
    /// </summary>
    public string MonthText => Month.ToString("MMMM yyyy");
}

/// <summary>The s.8B analysis for the year: whether it applies, its category and percentage,
/// and the month-by-month lines behind it.</summary>
public sealed record Section8BSummary(
    bool Applies,
    string Category,
    decimal Percent,
    IReadOnlyList<Section8BMonth> Months);

