using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// An employee's tax year as it stands before a month.
///
/// A month's pay adds to the rest of the tax year — the income tax is worked each month from all
/// of what the employee has drawn that year, and the deductions take those cumulative amounts as
/// they stand before the month.
/// </summary>
internal sealed record PayHistory(
    decimal PaidToDate,
    decimal TaxToDate,
    bool SalaryPaid,
    int MissingMonths);
