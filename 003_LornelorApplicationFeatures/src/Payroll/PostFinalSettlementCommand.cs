using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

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

#if FINAL_SETTLEMENT_REWRITE_PENDING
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
        // The admin's amount for a key, summed over its lines and rounded to cents.
        decimal Amount(string key) =>
            Math.Round(request.Amounts.Where(a => a.Key == key).Sum(a => a.Amount), 2);

        var draft = await new GetFinalSettlementDraft.Handler(
                db, new SettlementEngine())
            .Handle(new GetFinalSettlementDraft.Query(request.EmployeeId, request.LeavingDate), ct);

        // Lines: every engine key so the complement is COMPLETE (unused
        // complements render by Editable rule at print), plus the admin's
        // custom lines.
        var lines = new List<SettlementLine>();
        foreach (var line in draft.Lines)
        {
            // Engine lines that are not Editable always store 0 here, whatever amount the request
            // sent for that key.
            lines.Add(line with
            {
                Amount = line.Editable ? Amount(line.Key) : 0,
            });
        }
        var engineKeys = draft.Lines.Select(l => l.Key).ToHashSet();
        // Custom lines are the request keys the engine did not produce. Each request line becomes
        // its own line, so two lines with one key stay two lines.
        lines.AddRange(request.Amounts
            .Where(a => !engineKeys.Contains(a.Key))
            .Select(a => new SettlementLine(
                a.Key, a.Amount, a.IsDeduction, draft.Currency, a.Notes, a.Editable,
                a.Label ?? a.Key, a.Label))
            // A custom line left at 0 is dropped; gratuity always stays.
            .Where(l => l.Amount != 0 || l.Key == "gratuity"));
        var earned = request.Amounts.Where(a => a.Amount < 0).Sum(a => -a.Amount);
        var net = lines.Sum(l => l.IsDeduction ? -l.Amount : l.Amount);

        var companyId = device.CompanyId;
        // With no account chosen, the company's default payment account is used. The account name
        // is appended to every narration below.
        var fromId = request.PaidFromAccountId ?? await FoAccount.RequireDefault(db, currentUser, companyId);
        var from = await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.Id == fromId, ct)
            ?? throw new InvalidOperationException("The payment account was not found.");
        FoAccount.Require(from, currentUser);

        var postings = new List<JournalLineRequest>();
        var text = from.Name;
        // Only positive amounts post. Zero or negative amounts for a debit key add no journal
        // line.
        void Debit(string code, decimal amount, string what)
        {
            if (amount > 0)
                postings.Add(new JournalLineRequest(code, amount, 0, what + " — " + text));
        }

        // As with Debit, a zero or negative amount is skipped rather than reversed.
        void Credit(string code, decimal amount, string what)
        {
            if (amount > 0)
                postings.Add(new JournalLineRequest(code, 0, amount, what + " — " + text));
        }

        // Postings go line by line over the request, not over the summed Amount(key). Keys without
        // a case here post nothing.
        foreach (var a in request.Amounts)
        {
            switch (a.Key)
            {
                case "basic_pay":
                    Debit("5100", a.Amount, "Final settlement (basic salary)");
                    break;
                case "housing_pay":
                    Debit("5110", a.Amount, "Final settlement (housing allowance)");
                    break;
                case "transport_pay":
                    Debit("5120", a.Amount, "Final settlement (transport allowance)");
                    break;
                case "leave_encashment":
                    Debit("5600", a.Amount, "Final settlement (leave encashment)");
                    break;
                case "gratuity":
                    Debit("5300", a.Amount, "Final settlement (gratuity)");
                    break;
                case "provident_fund":
                    Credit("2300", a.Amount, "Final settlement (allowance fund)");
                    break;
                case "fx_adjustment":
                    // The sign picks the side. +40 debits 7000 with 40, and -25 credits 7100 with
                    // 25.
                    if (a.Amount > 0)
                        Debit("7000", a.Amount, "Final settlement (FX adjustment)");
                    else if (a.Amount < 0)
                        Credit("7100", -a.Amount, "Final settlement (FX adjustment)");
                    break;
                case "income_tax":
                case "social_contribution":
                    Credit(
                        a.Key == "income_tax" ? "2200" : "2210",
                        a.Amount,
                        "Final settlement ("
                            + (a.Key == "income_tax" ? "income tax" : "social insurance")
                            + ")");
                    break;
                case "net_payable":
                    // Funded above by the accrued-salary debits — no standing
                    // payable accrues.
                    break;
            }
        }

        // FirstAsync throws when the employee does not exist, before anything is posted.
        var employee = await db.Employees.AsNoTracking()
            .FirstAsync(e => e.Id == request.EmployeeId, ct);

        // Remaining loan balances are computed OUTSIDE the transaction — a query
        // issued while the execution strategy has admitted a transaction fails.
        var outstanding = await new GetEmployeesByOutstandingLoanBalances.Handler(db)
            .Handle(new GetEmployeesByOutstandingLoanBalances.Query(request.LeavingDate), ct);
        // No row means no outstanding loan, so nothing is repaid below. SingleOrDefault throws if
        // the employee appears twice.
        var preview = outstanding.SingleOrDefault(r => r.EmployeeId == employee.Id);

        // Leave-encashment balances, fetched here for the same reason.
        var leaveBalances = await new GetLeaveBalances.Handler(db)
            .Handle(new GetLeaveBalances.Query(employee.Id), ct);

        // The journal and every record below commit or roll back together.
        return await db.RunInTransactionAsync(async txCt =>
        {
            var post = await device.ExecuteAsync(async dvct => await accounting.PostAsync(
                new JournalDocument(
                    companyId,
                    request.PaymentDate,
                    $"Final settlement — {employee.FirstName} {employee.LastName}",
                    request.Reason,
                    BusinessProcess.HumanResources,
                    lines: postings),
                dvct), txCt);
            // Returning here adds no settlement, accrual, payout, loan or leave record.
            if (!post.Success)
            {
                return Result<Guid>.Failure(post.ErrorMessage);
            }

            // post.Revision ties each record created here to this journal posting.
            var settlement = FinalSettlement.Create(
                employee.Id, request.LeavingDate, request.PaymentDate,
                draft.Usd, request.Reason,
                basicPay: Amount("basic_pay"),
                housingPay: Amount("housing_pay"),
                transportPay: Amount("transport_pay"),
                leaveEncashment: Amount("leave_encashment"),
                gratuity: Amount("gratuity"),
                providentFund: Amount("provident_fund"),
                incomeTax: Amount("income_tax"),
                socialInsuranceContribution: Amount("social_contribution"),
                paidFromAccountId: fromId,
                notes: request.Notes,
                postingRevision: post.Revision);
            settlement.CompanyId = companyId;
            // Non-base currencies settle at the exchange rate of the draft.
            settlement.ExchangeRate = draft.ExchangeRate;
            settlement.SummaryIncomes = draft.SummaryIncomes;
            settlement.SummaryDeductions = draft.SummaryDeductions;
            // ApprovedBy is set only for base-currency settlements, compared case-insensitively.
            // Other currencies are left without an approver.
            if (string.Equals(draft.Currency, CompanyOptions.BaseCurrency, StringComparison.OrdinalIgnoreCase))
            {
                settlement.ApprovedBy = currentUser.UserName;
            }
            settlement.SetLines(lines);
            db.FinalSettlements.Add(settlement);

            // A gratuity entry is written only for a key whose summed amount is above 0.
            // GratuityMeta must hold every key in GratuityKeys, or the indexer throws.
            foreach (var key in SettlementEngine.GratuityKeys)
            {
                var amount = Amount(key);
                if (amount <= 0)
                {
                    continue;
                }

                var (years, service, multiplier) = SettlementEngine.GratuityMeta[key];
                var entry = GratuityEntry.Create(
                    employee.Id, AccrualKind.Settlement, request.PaymentDate, amount,
                    serviceYears: years, service: service,
                    coefficient: multiplier, postingRevision: post.Revision);
                entry.CompanyId = companyId;
                entry.SettlementId = settlement.Id;
                db.GratuityEntries.Add(entry);
            }

            // The payout carries the settlement id in both its notes and SettlementId.
            if (Amount("provident_fund") > 0)
            {
                var pf = ProvidentFundPayout.Create(
                    employee.Id, request.PaymentDate, Amount("provident_fund"),
                    request.Reason, notes: "Settlement " + settlement.Id, postingRevision: post.Revision);
                pf.CompanyId = companyId;
                pf.SettlementId = settlement.Id;
                db.ProvidentFundPayouts.Add(pf);
            }

            // The outstanding balance is cleared by a negative prepayment. A balance of 1,200
            // writes a loan record of -1,200 linked to this settlement.
            var remaining = preview?.Balance ?? 0;
            if (remaining > 0)
            {
                var repayment = EmployeeLoan.Create(
                    employee.Id, LoanKind.Prepayment, request.PaymentDate, -remaining,
                    "Settled with final settlement", settlement.Id, post.Revision);
                repayment.CompanyId = companyId;
                db.EmployeeLoans.Add(repayment);
            }

            // Encashed leave is consumed at settlement — it leaves the employee's
            // leave balance even though the days remain on their service history.
            if ((int)Amount("leave_days") is var days and > 0)
            {
                // leave_days is rounded to cents and then truncated by the int cast, so 4.75 gives
                // 4 and anything under 1 adds no leave request. The balance passed on comes from
                // the first encashable type with a positive balance, or 0 if there is none.
                var balance = leaveBalances
                                  .FirstOrDefault(x => x.Encashable && x.Balance > 0)?.Balance
                              ?? 0;
                db.LeaveRequests.Add(LeaveRequest.Settlement(employee.Id, request.LeavingDate, days, balance));
            }

            // Payroll switches off with employment.
            employee.CarryPaidSalaryByCompany = false;
            if (request.Reason == EmployeeLeavingReason.VacationWithoutPay)
            {
                employee.ReceivesVacationWithoutPaySalary = true;
            }
            return Result<Guid>.Success(settlement.Id);
        }, ct);
    }
}
#endif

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
