using System.Text.Json;
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Posts the employee's final settlement — accrued salary to the leaving date, leave
/// encashment, and the portions of gratuity and provident fund the employee earned —
/// as ONE balanced journal, and records everything Payroll needs.
/// </summary>
public sealed record PostFinalSettlementCommand(
    Guid EmployeeId,
    DateTime LeavingDate,
    DateTime PaymentDate,
    string Reason,
    IReadOnlyList<SettlementAmount> Amounts,
    Guid? PaidFromAccountId,
    string? Notes) : IRequest<Result<Guid>>, IPostsToBooks
{
    /// <summary>The date the settlement posts to the books on.</summary>
    public DateTime? PostingDate => PaymentDate;
}

public sealed class PostFinalSettlementCommandHandler : IRequestHandler<PostFinalSettlementCommand, Result<Guid>>
{
    private readonly IApplicationDbContext db;
    private readonly IAccountingService accounting;
    private readonly ICurrentUserService currentUser;
    private readonly IDeviceService device;

    public PostFinalSettlementCommandHandler(
        IApplicationDbContext db,
        IAccountingService accounting,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        this.db = db;
        this.accounting = accounting;
        this.currentUser = currentUser;
        this.device = device;
    }

    public async Task<Result<Guid>> Handle(PostFinalSettlementCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, "CanManageCompany", "post a final settlement");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        // The admin's amount for a key, summed over its lines and rounded to cents.
        decimal Amount(string key) =>
            Math.Round(request.Amounts.Where(a => a.Key == key).Sum(a => a.Amount), 2);

        var draft = await SettlementDrafts.WorkAsync(db, companyId, request.EmployeeId, request.LeavingDate, ct);
        if (draft is null) return Result.Failure<Guid>("Employee not found.");

        // Lines: every draft key so the settlement is COMPLETE, plus the admin's custom lines.
        var lines = new List<SettlementLine>();
        foreach (var line in draft.Lines)
        {
            // Draft lines that are not Proposed always store 0 here, whatever amount the request
            // sent for that key.
            lines.Add(line with
            {
                Amount = line.Proposed ? Amount(line.Key) : 0,
            });
        }
        var draftKeys = draft.Lines.Select(l => l.Key).ToHashSet();
        // Custom lines are the request keys the draft did not produce. Each request line becomes
        // its own line, so two lines with one key stay two lines.
        lines.AddRange(request.Amounts
            .Where(a => !draftKeys.Contains(a.Key))
            .Select(a => new SettlementLine(a.Key, a.Key, a.Amount, SettlementParts.IsDeduction(a.Key)))
            // A custom line left at 0 is dropped.
            .Where(l => l.Amount != 0));
        var net = lines.Sum(l => l.IsDeduction ? -l.Amount : l.Amount);
        decimal Line(string key) => lines.Where(l => l.Key == key).Sum(l => l.Amount);

        var by = currentUser.UserId?.ToString() ?? currentUser.Username;
        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        // Default accounts must exist before any account code below is resolved.
        await accounting.EnsureDefaultAccountsAsync(companyId, by, ct);

        // With no account chosen, the company's default payment account is used. The account name
        // is appended to every narration below.
        var from = request.PaidFromAccountId is { } fromId
            ? (await BankAccounts.GetEligibleAsync(db, companyId, ct)).FirstOrDefault(a => a.Id == fromId)
            : await db.ChartOfAccounts.AsNoTracking().FirstOrDefaultAsync(a =>
                a.CompanyId == companyId && !a.IsDeleted && a.Code == options.Payroll.BankAccountCode, ct);
        if (from is null) return Result.Failure<Guid>("The payment account was not found.");

        var postings = new List<JournalLineRequest>();
        var text = from.Name;
        // Zero amounts add no journal line; a negative amount posts on the other side.
        void Post(string code, decimal amount, bool debit, string what)
        {
            if (amount == 0) return;
            if (amount < 0) { amount = -amount; debit = !debit; }
            postings.Add(new JournalLineRequest(code, debit ? amount : 0, debit ? 0 : amount, what + " — " + text));
        }

        Task<string> Ensure(string name, string group, AccountType type) =>
            PayrollAccounts.EnsureAsync(db, companyId, name, group, type, device.DeviceId, by, ct);

        // Gratuity is paid out of the provision first; what the provision does not cover is
        // expensed now.
        var fromProvision = Math.Clamp(Line(SettlementParts.Gratuity), 0, Math.Max(0, draft.GratuityProvided));

        // Postings go line by line over the settlement: additions are debits, deductions credits.
        foreach (var l in lines)
        {
            var what = $"Final settlement ({l.Title}) — {draft.Name}";
            switch (l.Key)
            {
                case SettlementParts.Leave:
                    Post(await Ensure(PayrollAccounts.LeaveEncashment, "6101", AccountType.Expense), l.Amount, true, what);
                    break;
                case SettlementParts.Gratuity:
                    Post(await Ensure(PayrollAccounts.GratuityProvision, PayrollAccounts.DeferredLiabilities, AccountType.Liability), fromProvision, true, what);
                    Post(await Ensure(PayrollAccounts.GratuityExpense, "6101", AccountType.Expense), l.Amount - fromProvision, true, what);
                    break;
                case SettlementParts.Pf:
                    Post(await PayrollAccounts.EnsurePfAsync(db, companyId, options.Payroll, device.DeviceId, by, ct), l.Amount, true, what);
                    break;
                case SettlementParts.Advances:
                    Post(StandardChartOfAccounts.Current("1105002"), l.Amount, false, what);
                    break;
                case SettlementParts.Notice:
                    Post(await Ensure(PayrollAccounts.NoticePayRecovered, PayrollAccounts.OtherIncome, AccountType.Income), l.Amount, false, what);
                    break;
                case SettlementParts.Tax:
                    Post(await WhtAccounts.EnsureAsync(db, companyId, "149", device.DeviceId, by, ct), l.Amount, false, what);
                    break;
                default:
                    // Salary, other additions and custom lines are salary; other deductions are
                    // recovered from the employee.
                    if (l.IsDeduction)
                        Post(await Ensure(PayrollAccounts.StaffRecoveries, PayrollAccounts.OtherIncome, AccountType.Income), l.Amount, false, what);
                    else
                        Post("6101001", l.Amount, true, what);
                    break;
            }
        }
        // The net leaves the payment account; a negative net is paid in by the employee.
        Post(from.Code, net, false, $"Final settlement net pay — {draft.Name}");

        // The books are read before anything is written: the PF shares, the loan balances and the
        // encashable leave as on the leaving date.
        var pfRow = (await GetProvidentFundBookQueryHandler.LoadAsync(db, companyId, ct)).FirstOrDefault(r => r.EmployeeId == draft.EmployeeId);
        var loanRow = (await EmployeeLoanBook.LoadAsync(db, companyId, [draft.EmployeeId], ct)).FirstOrDefault();
        var leaveRow = options.Features.Leave
            ? (await LeaveBook.LoadAsync(db, companyId, options.Payroll.Leave, draft.LeavingDate, [draft.EmployeeId], ct)).FirstOrDefault()
            : null;
        var settlements = await db.FinalSettlements.IgnoreQueryFilters().CountAsync(f => f.CompanyId == companyId, ct);
        var loanSerial = await db.EmployeeLoans.IgnoreQueryFilters().CountAsync(l => l.CompanyId == companyId, ct);
        var number = $"FS-{request.PaymentDate:yyyyMM}-{settlements + 1:D4}";

        // The journal and every record below commit or roll back together.
        return await db.RunInTransactionAsync(async txCt =>
        {
            var settlement = new FinalSettlement(
                companyId, number, draft.EmployeeId, draft.Name, draft.LeavingDate, request.PaymentDate,
                request.Reason, JsonSerializer.Serialize(lines), net, from.Id, request.Notes ?? "",
                device.DeviceId, by);
            db.FinalSettlements.Add(settlement);
            // Saves any accounts created above before the journal entry is posted against their codes.
            await db.SaveChangesAsync(by, txCt);

            Guid? entryId = null;
            if (postings.Count > 0)
            {
                try
                {
                    entryId = await accounting.PostJournalEntryAsync(
                        companyId, request.PaymentDate.Date, JournalEntryType.Payment,
                        $"Final settlement {number} — {draft.Name}", postings,
                        DocumentReferenceType.FinalSettlement, settlement.Id, number, by, txCt);
                }
                catch (Exception ex) when (ex is DomainException or InvalidOperationException)
                {
                    // Returning a failure here rolls back the settlement saved above.
                    return Result.Failure<Guid>(ex.Message);
                }
                settlement.SetJournalEntry(entryId.Value, by);
            }

            // The provision used up comes off the employee's gratuity ledger.
            if (fromProvision > 0)
            {
                var entry = new GratuityEntry(companyId, draft.EmployeeId, draft.Name, GratuityEntryKind.Provision,
                    request.PaymentDate, -fromProvision, $"Paid in final settlement {number}", device.DeviceId, by);
                entry.Link(null, settlement.Id, entryId, by);
                db.GratuityEntries.Add(entry);
            }

            // The payout takes the employee's own share first, then the company's.
            var pf = Line(SettlementParts.Pf);
            if (pf > 0)
            {
                var own = Math.Min(pf, Math.Max(0, pfRow?.BalanceEmployee ?? 0));
                var payout = new ProvidentFundPayout(companyId, number, draft.EmployeeId, draft.Name,
                    request.PaymentDate, own, pf - own, from.Id, $"Final settlement {number}", device.DeviceId, by);
                payout.SetJournalEntry(entryId!.Value, by);
                db.ProvidentFundPayouts.Add(payout);
            }

            // What is recovered clears the advance first, then the loan.
            var recovered = Line(SettlementParts.Advances);
            var advance = Math.Min(Math.Max(0, recovered), Math.Max(0, loanRow?.AdvanceBalance ?? 0));
            foreach (var (kind, amount) in new[] { (EmployeeLoanKind.Advance, advance), (EmployeeLoanKind.Loan, recovered - advance) })
            {
                if (amount <= 0) continue;
                var loan = new EmployeeLoan(companyId,
                    $"{(kind == EmployeeLoanKind.Loan ? "LN" : "ADV")}-{request.PaymentDate:yyyyMM}-{++loanSerial:D4}",
                    draft.EmployeeId, draft.Name, kind, EmployeeLoanEntry.Recovery, request.PaymentDate, amount, 0,
                    null, $"Recovered in final settlement {number}", device.DeviceId, by);
                loan.SetJournalEntry(entryId!.Value, by);
                db.EmployeeLoans.Add(loan);
            }

            // Encashed leave is consumed at settlement — it leaves the employee's
            // leave balance even though the days remain on their service history.
            if (Line(SettlementParts.Leave) > 0 && leaveRow is not null)
            {
                foreach (var t in leaveRow.Types.Where(t => t.Encashable && t.Balance > 0))
                {
                    var leave = new LeaveEntry(companyId, draft.EmployeeId, draft.Name, t.TypeId, t.Name,
                        LeaveEntryKind.Encashment, draft.LeavingDate, draft.LeavingDate, t.Balance,
                        $"Encashed in final settlement {number}", device.DeviceId, by);
                    leave.SetFinalSettlement(settlement.Id, by);
                    db.LeaveEntries.Add(leave);
                }
            }

            // Payroll switches off with employment.
            var employee = await db.Employees.FirstAsync(e => e.Id == draft.EmployeeId, txCt);
            employee.Deactivate(draft.LeavingDate, request.Reason, by);

            await db.SaveChangesAsync(by, txCt);
            return Result.Success(settlement.Id);
        }, ct);
    }
}

/// <summary>
/// Cancels a final settlement, posting as of <paramref name="Date"/>.
/// </summary>
public sealed record CancelFinalSettlementCommand(
    Guid SettlementId,
    DateTime Date) : IRequest<Result>, IPostsToBooks
{
    /// <summary>The date the cancellation posts to the books on.</summary>
    public DateTime? PostingDate => Date;
}
