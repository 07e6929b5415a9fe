/*
 * Builds the tenant's list of expense claims, each showing how much has been paid against it.
 * Three reads run in order: the claims, then the payment vouchers that settle them (looked up by
 * the claim ids from the first read), then the employee names for those claims. The results are
 * joined in memory and can be filtered to open claims only.
 */
using System.Diagnostics.CodeAnalysis;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>Expense claims with a lifecycle read projection. An expense's effect past validation
/// is its payment vouchers (settlement that clears the claim), none of which are cancelled. Runs
/// tenant-scoped.</summary>
[SuppressMessage("Performance", "CA1812", Justification = "Instantiated by MediatR DI.")]
public sealed class GetExpenseClaimsQueryHandler : IRequestHandler<GetExpenseClaimsQuery, Result<IReadOnlyList<ExpenseClaimDto>>>
    {
        private readonly IApplicationDbContext _context;

        public GetExpenseClaimsQueryHandler(IApplicationDbContext context) => _context = context;

        public async Task<Result<IReadOnlyList<ExpenseClaimDto>>> Handle(GetExpenseClaimsQuery request, CancellationToken cancellationToken)
        {
            // Without a company in scope, the method returns the missing-company failure before
            // any query runs.
            if (!TenantScope.TryGetCompanyId(out var companyId))
            {
                return TenantScope.MissingCompany<IReadOnlyList<ExpenseClaimDto>>();
            }
            // Loads the company's non-deleted expense claims, including cancelled ones. They are
            // sorted newest date first, with the voucher number breaking ties.
            var claims = await _context.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.Kind == VoucherKind.ExpenseClaim && !v.IsDeleted)
                .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.VoucherNumber)
                .Select(c => new
                {
                    c.Id, c.VoucherNumber, c.VoucherDate, c.EmployeeId, c.Amount, c.Narration, c.IsCancelled,
                })
                .ToListAsync(cancellationToken);

            var ids = claims.Select(c => c.Id).ToList();
            // Payments that are themselves cancelled or deleted are excluded, so they add nothing
            // to the settled amount.
            var payments = await _context.Vouchers.AsNoTracking()
                .Where(v => v.SettlesVoucherId != null && ids.Contains(v.SettlesVoucherId.Value) && !v.IsCancelled && !v.IsDeleted)
                .Select(v => new { Claim = v.SettlesVoucherId!.Value, v.Amount, v.VoucherNumber })
                .ToListAsync(cancellationToken);

            // Claims without an employee contribute no id, and repeated ids are removed before the
            // lookup.
            var employeeIds = claims.Where(c => c.EmployeeId.HasValue).Select(c => c.EmployeeId!.Value).Distinct().ToList();
            var employees = await _context.Employees.AsNoTracking()
                .Where(e => employeeIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => e.Name, cancellationToken);

            var rows = claims.Select(c =>
            {
                // Each claim scans the whole payment list. For example, payments of 300 and 200
                // give a settled amount of 500 and a reference string joining both voucher numbers
                // with ", ".
                var settlements = payments.Where(p => p.Claim == c.Id).ToList();
                var settled = settlements.Sum(p => p.Amount);
                return new ExpenseClaimDto(c.Id, c.VoucherNumber, c.VoucherDate,
                    c.EmployeeId ?? Guid.Empty,
                    employees.GetValueOrDefault(c.EmployeeId ?? Guid.Empty, "Employee"),
                    c.Amount, settled, c.Narration, c.IsCancelled,
                    settlements.Count == 0 ? null : string.Join(", ", settlements.Select(p => p.VoucherNumber)));
            });
            // The rows are still lazy, so this filter runs only when the list is built below.
            if (request.OpenOnly)
            {
                rows = rows.Where(r => r.IsOpen);
            }
            return Result.Success((IReadOnlyList<ExpenseClaimDto>)[.. rows]);
        }
    }
