using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Records an employee loan or advance entry — given, paid back, or a balance
/// brought forward from before.
/// </summary>
public sealed partial record RecordEmployeeLoanCommand : IPostsToBooks
{
    /// <summary>
    /// The date this entry posts to the books; null for a
    /// <see cref="EmployeeLoanEntry.BalanceBroughtForward"/>.
    /// </summary>
    public DateTime? PostingDate => Entry != EmployeeLoanEntry.BalanceBroughtForward
        ? Date
        : null;
}
