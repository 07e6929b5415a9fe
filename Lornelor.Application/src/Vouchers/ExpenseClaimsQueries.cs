/*
 * Declares the expense-claim read model, whose balance and status are derived from amount, paid
 * and cancellation, plus a query asking for the list, optionally only open claims.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

public record ExpenseClaimDto(Guid Id, string Number, DateTime Date, Guid EmployeeId, string EmployeeName,
    decimal Amount, decimal Paid, string? Narration, bool IsCancelled, string PaidBy)
{
    /// <summary>
    /// A cancelled claim owes nothing; otherwise Amount 100 with Paid 40 leaves 60.
    /// </summary>
    public decimal Outstanding => IsCancelled ? 0 : Amount - Paid;
    public bool IsOpen => Outstanding > 0;
    /// <summary>
    /// Cancellation is checked first, and an overpaid claim still reads "Paid".
    /// </summary>
    public string StatusText => IsCancelled ? "Cancelled" : Outstanding <= 0 ? "Paid" : Paid > 0 ? "Part paid" : "Unpaid";
}

public record GetExpenseClaimsQuery(bool OpenOnly = false) : IRequest<Result<IReadOnlyList<ExpenseClaimDto>>>;
