using System.Linq.Expressions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Returns one page of a company's vouchers, newest first. Ties break by number and then by id, so
/// the order is total and pages neither overlap nor skip rows.
/// </summary>
public sealed class GetVouchersQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetVouchersQuery, Result<IReadOnlyList<VoucherSummaryDto>>>
{
    public async Task<Result<IReadOnlyList<VoucherSummaryDto>>> Handle(
        GetVouchersQuery request, CancellationToken cancellationToken)
    {
        // Without a company in scope, nothing is queried and a failure result is returned.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<VoucherSummaryDto>>();

        // limit / skip are plain parameters, so clamp them — a stray `-skip`
        // would otherwise surface as an opaque database error.
        var rows = await Narrow(context, context.Vouchers.AsNoTracking().Include(v => v.Lines),
                companyId, request.Kind, request.AlsoKind, request.Search, request.Filters)
            .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.VoucherNumber).ThenByDescending(v => v.Id)
            .Skip(Math.Max(0, request.Skip)).Take(Math.Clamp(request.Take, 1, 5000))
            .ToListAsync(cancellationToken);

        // A voucher still names the business partner it billed, so the header can show
        // the customer or supplier rather than a blank column.
        var customerIds = rows.Where(v => v.CustomerId.HasValue).Select(v => v.CustomerId!.Value).Distinct().ToList();
        var supplierIds = rows.Where(v => v.SupplierId.HasValue).Select(v => v.SupplierId!.Value).Distinct().ToList();
        // Both the ledger account and the cash or bank account go into one lookup, which serves
        // the party column and the cash or bank column alike.
        var accountIds = rows
            .SelectMany(v => new[] { v.AccountId, v.CashBankAccountId })
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        // Lookups cover only the ids on this page. An id with no match falls back to a generic
        // label, or to null for the cash or bank column.
        var customers = await context.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
        var suppliers = await context.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);
        var accounts = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => accountIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => $"{a.Code} {a.Name}", cancellationToken);

        // Payroll moves an employee's pay, so each such voucher names them instead.
        var employeeIds = rows.Where(v => v.EmployeeId.HasValue).Select(v => v.EmployeeId!.Value).Distinct().ToList();
        var employees = await context.Employees.AsNoTracking()
            .Where(e => employeeIds.Contains(e.Id)).ToDictionaryAsync(e => e.Id, e => e.Name, cancellationToken);

        var mapped = rows.Select(v =>
        {
            // Account-mode vouchers name the ledger themselves. One account reads plainly;
            // several collapse to the first with an overflow count, like a contra's narration.
            string AccountName()
            {
                // Distinct keeps first-seen order, so lines naming A, B, A give [A, B] and read "A
                // and 1 more". With exactly one name, the header account's code and name win when
                // that account resolves.
                var names = v.Lines.OrderBy(l => l.LineNumber).Select(l => l.AccountName)
                    .Where(n => n != null).Distinct().ToList();
                return names.Count switch
                {
                    0 => accounts.GetValueOrDefault(v.AccountId.GetValueOrDefault(), "Account"),
                    1 => accounts.GetValueOrDefault(v.AccountId.GetValueOrDefault(), names[0]),
                    _ => $"{names[0]} and {names.Count - 1} more"
                };
            }

            // Journals show at most three distinct line accounts. For other kinds, PayeeName wins
            // over any looked-up party. A Customer or Supplier party expects its id to be set,
            // since .Value throws on null.
            string DisplayParty() => v.Kind switch
            {
                VoucherKind.Journal => string.Join(", ", v.Lines.OrderBy(l => l.LineNumber)
                    .Select(l => l.AccountName).Where(n => n != null).Distinct().Take(3)),
                VoucherKind.Contra => $"→ {accounts.GetValueOrDefault(v.AccountId.GetValueOrDefault(), "Account")}",
                // The employee whose pay moves; the account (the salary expense) is secondary.
                VoucherKind.Payroll => employees.GetValueOrDefault(v.EmployeeId.GetValueOrDefault(), "Employee"),
                _ => v.PayeeName ?? (v.Party switch
                {
                    VoucherParty.Customer => customers.GetValueOrDefault(v.CustomerId!.Value, "Customer"),
                    VoucherParty.Supplier => suppliers.GetValueOrDefault(v.SupplierId!.Value, "Supplier"),
                    VoucherParty.Account => AccountName(),
                    VoucherParty.Employee => employees.GetValueOrDefault(v.EmployeeId.GetValueOrDefault(), "Employee"),
                    _ => string.Empty
                })
            };

            // Document numbers the voucher settles, in line order. Lines that name none
            // are skipped, so the list is simply empty when nothing is settled.
            var documents = v.Lines.OrderBy(l => l.LineNumber).Select(l => l.DocumentNumber)
                .Where(n => !string.IsNullOrEmpty(n)).ToList();

            // Cash or bank and documents stay null rather than empty when absent or unresolved.
            return new VoucherSummaryDto(
                v.Id, v.VoucherNumber, v.Kind, v.Mode, v.VoucherDate, DisplayParty(),
                v.CashBankAccountId is null ? null : accounts.GetValueOrDefault(v.CashBankAccountId.Value),
                v.Amount, v.Reference, v.Narration,
                documents.Count == 0 ? null : string.Join(", ", documents),
                v.Revision, v.IsCancelled);
        }).ToList();

        return Result.Success<IReadOnlyList<VoucherSummaryDto>>(mapped);
    }

    /// <summary>
    /// Build the vouchers query for one company and list.
    /// </summary>
    /// <remarks>
    /// One column can hold two listings, so an optional second kind widens the filter.
    /// </remarks>
    internal static IQueryable<Voucher> Narrow(
        IApplicationDbContext context, IQueryable<Voucher> source,
        Guid companyId, VoucherKind kind, VoucherKind? alsoKind, string? search, ListFilter? filters)
    {
        // Company and soft-delete filters apply on both branches. Every later filter narrows
        // further with AND.
        IQueryable<Voucher> query = alsoKind is { } other
            ? source.Where(v => v.CompanyId == companyId && ((int)v.Kind == (int)kind || (int)v.Kind == (int)other) && !v.IsDeleted)
            : source.Where(v => v.CompanyId == companyId && (int)v.Kind == (int)kind && !v.IsDeleted);
        if (filters is { } f)
        {
            // Both date bounds are inclusive, as are the amount bounds below.
            if (f.FromDate is { } from) query = query.Where(v => v.VoucherDate >= from);
            if (f.ToEnd is { } to) query = query.Where(v => v.VoucherDate <= to);
            if (f.MinAmount is { } min) query = query.Where(v => v.Amount >= min);
            if (f.MaxAmount is { } max) query = query.Where(v => v.Amount <= max);
            // Only the exact values "cancelled" and "active" filter. Any other value, null
            // included, lists both.
            if (f.Status == "cancelled") query = query.Where(v => v.IsCancelled);
            else if (f.Status == "active") query = query.Where(v => !v.IsCancelled);
            // The party term is neither trimmed nor lowercased here, while every column it meets
            // is lowercased, so it matches only if the caller already lowercased it.
            if (f.PartyTerm is { } p)
                query = query.Where(v =>
                    (v.PayeeName != null && v.PayeeName.ToLower().Contains(p)) ||
                    v.Lines.Any(l => l.AccountName != null && l.AccountName.ToLower().Contains(p))
                    || context.Customers.Any(c => c.Id == v.CustomerId && c.Name.ToLower().Contains(p))
                    || context.Suppliers.Any(s => s.Id == v.SupplierId && s.Name.ToLower().Contains(p))
                    || context.Employees.Any(e => e.Id == v.EmployeeId && e.Name.ToLower().Contains(p))
                    || context.ChartOfAccounts.Any(a => (a.Id == v.AccountId || a.Id == v.CashBankAccountId) && (a.Name.ToLower().Contains(p) || a.Code.ToLower().Contains(p))));
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A whitespace-only search is ignored. Any other search is trimmed and lowercased to
            // match the lowercased columns.
            var q = search.Trim().ToLower();
            // Unlike the party filter, free text does not look at employees or at the cash or bank
            // account.
            query = query.Where(v => v.VoucherNumber.ToLower().Contains(q) ||
                (v.Narration != null && v.Narration.ToLower().Contains(q)) ||
                (v.Reference != null && v.Reference.ToLower().Contains(q)) ||
                (v.PayeeName != null && v.PayeeName.ToLower().Contains(q)) ||
                // An account works as much as a name — accountants search by code,
                // and a contra names no other party anywhere on its face.
                v.Lines.Any(l => (l.AccountName != null && l.AccountName.ToLower().Contains(q)) ||
                    // and a settlement names the customer's document on its line
                    (l.DocumentNumber != null && l.DocumentNumber.ToLower().Contains(q)))
                // A customer or supplier works as much as an account: the list holds
                // the business partners, not only their ledger lines.
                || context.Customers.Any(c => c.Id == v.CustomerId &&
                    (c.Name.ToLower().Contains(q))
                    ) || context.Suppliers.Any(s => s.Id == v.SupplierId &&
                    (s.Name.ToLower().Contains(q))
                    ) || context.ChartOfAccounts.Any(a => a.Id == v.AccountId &&
                    (a.Name.ToLower().Contains(q) || a.Code.ToLower().Contains(q))));
        }
        // The query is left unordered, so the caller sets the order and the paging.
        return query;
    }
}
