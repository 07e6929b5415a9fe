/*
 * Posts one employee's Provident Fund contribution. It runs permission, company, amount, plan,
 * enrollment and period checks, then picks the funding account and reconciles the employee's PF
 * subsidiary. Next it posts a journal debiting the employee's PF payable account and crediting the
 * funding account. The entry's id and number go on a new contribution row and a linked payout row,
 * and the company's cached PF balance is raised by both shares.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The earlier "PF employer contribution" line is reinterpreted:
/// payments always hit the balance sheet (Dr PF payable per employee). 1010/
/// 1020 are CT-level accounts; per-employee PF balances live here.
/// </summary>
public sealed class PayProvidentFundCommandHandler
    : IRequestHandler<PayProvidentFundCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public PayProvidentFundCommandHandler(
        IApplicationDbContext db, IAccountingService accounting,
        ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db; _accounting = accounting; _currentUser = currentUser; _device = device;
    }

    public async Task<Result<Guid>> Handle(PayProvidentFundCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, nameof(Lornelor.Domain.Authorization.AppClaims.CanManageCompany), "post Provident Fund") is { } deny)
            return Result<Guid>.Failure(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();

        // Checked before the zero test, so after both checks each share is zero or positive and at
        // least one is positive.
        if (request.EmployeeShare < 0 || request.EmployerShare < 0)
            return Result<Guid>.Failure("Contribution amounts cannot be negative.");
        if (request.EmployeeShare == 0 && request.EmployerShare == 0)
            return Result<Guid>.Failure("Contribution is zero — nothing to post.");

        // Read without tracking; the employee row itself is not changed by this handler.
        var employee = await _db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EmployeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee is null)
            return Result<Guid>.Failure("Employee not found.");
        // A PF plan must exist before contributions can be posted —
        // otherwise the cap/eligibility/employer-share rules have nothing to
        // compute against. Mirrors the IncomeTaxCalculator null-plan gate.
        var pfPlans = await PayrollPlanResolver.LoadPfPlansAsync(_db, companyId, ct);
        // The plan in force is chosen by the request date; the two messages tell "no plans at all"
        // apart from "none covering this date".
        var plan = PlanSelector.ForDate(pfPlans, request.Date);
        if (plan is null)
            return Result<Guid>.Failure(pfPlans.Count == 0
                ? "No Provident Fund plan configured. Add one under Payroll Setup before posting contributions."
                : "No Provident Fund plan in force for this month.");
        // Enrollment is checked only after a plan exists, so a company with no plan gets the plan
        // message first.
        if (!employee.PfApplies)
            return Result<Guid>.Failure("This employee is not enrolled in the Provident Fund.");

        var settings = await CompanyOptions.LoadAsync(_db, companyId, ct);
        var payroll = settings.Payroll;

        // A closed period blocks posting; when no period is found for the date the pattern does
        // not match and posting proceeds.
        if (await _accounting.GetPeriodForAsync(companyId, request.Date, ct) is { IsClosed: true } lockedPeriod)
            return Result<Guid>.Failure(
                $"The company's financial period ({lockedPeriod.StartDate:yyyy-MM-dd} to " +
                $"{lockedPeriod.EndDate:yyyy-MM-dd}) is closed. Post entries in an open period.");
        // Verification is only demanded when the payroll option asks for it, and runs after the
        // closed check, so a closed period is reported as closed.
        if (payroll.RequirePeriodVerified &&
            await _accounting.GetPeriodForAsync(companyId, request.Date, ct) is { IsVerified: false } unverifiedPeriod)
            return Result<Guid>.Failure(
                $"The financial period ({unverifiedPeriod.StartDate:yyyy-MM-dd} to " +
                $"{unverifiedPeriod.EndDate:yyyy-MM-dd}) has not been verified — verify it under Reports, " +
                "or turn off Settings → Payroll → 'Require a verified period'.");

        // Looked up every time, but it only has to exist when no funding account was chosen.
        var defaultBank = await _db.ChartOfAccounts.AsNoTracking().IsUsable()
            .FirstOrDefaultAsync(a => a.Code == payroll.BankAccountCode && a.CompanyId == companyId, ct);
        if (request.PaidFromAccountId is { } id)
        {
            var acct = await _db.ChartOfAccounts.AsNoTracking().IsUsable()
                .FirstOrDefaultAsync(a => a.Id == id && a.CompanyId == companyId
                                       && a.AccountType == AccountType.Asset, ct);
            // The chosen account must be usable, an Asset of this company and among the eligible
            // cash/bank accounts; otherwise nothing is posted.
            if (acct is null || !(await BankAccounts.GetEligibleAsync(_db, companyId, ct)).Any(e => e.Id == acct.Id))
                return Result<Guid>.Failure("Selected funding account is not an Asset account with a Cash/Bank type.");
        }
        else if (defaultBank is null)
        {
            return Result<Guid>.Failure($"Account code {payroll.BankAccountCode} not found in this company's chart.");
        }

        // Balances are taken as of the posting date; when the employee has no balance row yet, the
        // account code comes from the payroll router instead.
        var balances = await _accounting.GetPfBalancesAsync(companyId, ct, request.Date);
        var balance = balances.FirstOrDefault(r => r.EmployeeId == employee.Id);
        var pfAccountCode = balance?.AccountCode
            ?? await PayrollAccountRouter.ForEmployee(_db, companyId, employee.Id);
        var pfAccountName = balance?.AccountName ?? "Provident Fund Payable";

        // Used as the author on the reconciliation, the journal, the new rows, the options save
        // and SaveChanges.
        var userIdStr = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Reconcile this employee's subsidiary against their GL balance —
        // deliberately same-feature (PF) only. Also serialises concurrent contributions.
        await SubsidiaryReconciler.ReconcileAsync(_db, _accounting, balance?.AccountId, request.Date, userIdStr, ct);

        // Example: employee 500, employer 300 gives Dr PF payable 500, Dr PF payable 300 and Cr
        // bank 800.
        var lines = new List<JournalLineRequest>();
        // Skip the 0-share leg. A journal needs at least one debit and one
        // credit, and one side is commonly nil.
        if (request.EmployeeShare > 0)
            lines.Add(new JournalLineRequest(pfAccountCode, request.EmployeeShare, 0m,
                $"Provident Fund — employee share — {employee.Name}", employee.Id));
        // Both legs debit the same PF account; only the employee-share line carries the employee
        // id.
        if (request.EmployerShare > 0)
            lines.Add(new JournalLineRequest(pfAccountCode, request.EmployerShare, 0m,
                $"Provident Fund — employer share — {employee.Name}"));

        // The credit always equals the sum of the shares, so the entry balances: with employee 0
        // and employer 300 the lines are Dr PF payable 300 and Cr funding 300. The chosen account
        // is read again only for its code, having been validated above.
        lines.Add(request.PaidFromAccountId is { } payId
            ? new JournalLineRequest(
                (await _db.ChartOfAccounts.AsNoTracking().IsUsable()
                    .FirstAsync(a => a.Id == payId && a.CompanyId == companyId, ct)).Code,
                0m, request.EmployeeShare + request.EmployerShare,
                $"Contribution to {employee.Name}'s PF")
            : new JournalLineRequest(defaultBank!.Code,
                0m, request.EmployeeShare + request.EmployerShare,
                $"Contribution to {employee.Name}'s PF"));

        Guid entryId;
        string entryNumber;
        try
        {
            // Zero-leg legs are skipped above; the journal must also be balanced — true for
            // employee-only (emp=X) and employer-only (emp=0 but ER=X) — enforced below.
            var journalLines = lines
                .Where(l => l.DebitAmount > 0 || l.CreditAmount > 0)
                .ToList();
            // Posted on the date part only and numbered from the company-wide "PFC" sequence; a
            // DomainException here becomes a failure Result, while other exceptions propagate.
            var posted = await PostingGuard.PostBalancedAsync(_accounting, companyId, request.Date.Date,
                JournalEntryType.General, new NarrationBuilder("PFC")
                    .WithName(employee.Name),
                new NumberingHead("PFC", null, NumberingHead.CompanyWide), OracPurpose.PostPf,
                _db, _device, _currentUser, journalLines, ct);
            // The document number is reused on both the contribution and payout rows.
            entryId = posted.EntryId; entryNumber = posted.DocumentNumber;
        }
        catch (DomainException ex)
        {
            return Result<Guid>.Failure(ex.Message);
        }

        // Two-table pattern: one row per CONTRIBUTION (not per PF account — an employee
        // may also carry the gratuity set).
        var contribution = new ProvidentFundContribution
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            Date = request.Date.Date,
            DocumentNumber = entryNumber,
            EmployeeId = employee.Id,
            EmployeeName = employee.Name,
            EmployeeShare = request.EmployeeShare,
            EmployerShare = request.EmployerShare,
            Notes = request.Notes,
            JournalEntryId = entryId,
            CreatedOn = DateTime.UtcNow,
            CreatedBy = userIdStr,
        };
        // Staged only; the single SaveChangesAsync at the end writes it together with the payout.
        _db.ProvidentFundContributions.Add(contribution);
        // The contribution links to the payout through PayoutId; the payout's amount is the two
        // shares together.
        var payout = new ProvidentFundPayout(companyId, entryNumber, employee.Id, employee.Name,
            request.Date.Date, request.EmployeeShare, request.EmployerShare, request.PaidFromAccountId,
            request.Notes, _device.DeviceId, userIdStr);
        // This journal link is what the cancel handler follows to build its reversal lines.
        payout.SetJournalEntry(entryId, userIdStr);
        contribution.PayoutId = payout.Id;
        _db.ProvidentFundPayouts.Add(payout);

        // Keep the company-level cache in sync.
        var currentPf = settings.Payroll.ProvidentFundBalance ?? 0m;
        // A missing cached balance counts as zero; with 1,000 cached and shares of 500 and 300 the
        // new balance is 1,800.
        var newPfBalance = currentPf + request.EmployeeShare + request.EmployerShare;
        var updated = settings.Payroll with { ProvidentFundBalance = newPfBalance };
        // The with expressions build copies, so the new balance exists only in the options passed
        // to SaveAsync.
        await CompanyOptions.SaveAsync(_db, companyId,
            settings with { Payroll = updated }, userIdStr, ct);
        await _db.SaveChangesAsync(userIdStr, ct);
        // Returns the journal entry id, not the contribution or payout id.
        return Result<Guid>.Success(entryId);
    }
}
