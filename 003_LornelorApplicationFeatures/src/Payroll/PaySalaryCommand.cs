using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// PostingDate simply mirrors Date, so a request without a Date carries no posting date for the
/// books.
/// </summary>
public record PaySalaryCommand(
    Guid EmployeeId,
    decimal GrossAmount,
    decimal Deductions,
    Guid PaidFromAccountId,
    DateTime? Date = null,
    string? PeriodLabel = null,
    bool WorkOutTax = false,
    DateTime? Month = null,
    decimal Bonus = 0m,
    decimal OtherDeductions = 0m) : IRequest<Result<PaySalaryResult>>, IPostsToBooks
{
    /// <summary>The date the salary posts to the books.</summary>
    public DateTime? PostingDate => Date;
}
