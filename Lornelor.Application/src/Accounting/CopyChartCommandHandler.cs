using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Does what <see cref="PreviewChartCopyQuery"/> showed: every line marked "Will be added" is
/// copied into this business — accounts through <see cref="SaveAccountCommand"/>, parents first,
/// and on request the customers and suppliers through their own create commands. Lines already
/// here, and codes used here by another name, are left as they are. Only the chart comes across:
/// balances and entries stay in the sister business.
/// </summary>
public sealed class CopyChartCommandHandler : IRequestHandler<CopyChartCommand, Result<string>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly ISender _sender;
    private readonly IAuditService _audit;

    public CopyChartCommandHandler(IApplicationDbContext db, ICurrentUserService me, ISender sender, IAuditService audit)
    { _db = db; _me = me; _sender = sender; _audit = audit; }

    public async Task<Result<string>> Handle(CopyChartCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var here)) return TenantScope.MissingCompany<string>();
        var denied = PermissionGuard.Deny(_me, "CanCreateJournalEntry", "add accounts");
        if (denied is not null) return Result.Failure<string>(denied);

        // The same plan the preview showed, worked out afresh so nothing added since is doubled.
        var planned = await ChartCopy.PlanAsync(_db, _me, request.FromBusinessId, request.IncludeParties, ct);
        if (planned.IsFailure) return Result.Failure<string>(planned.Error);
        var plan = planned.Value;

        var sourceById = plan.Accounts.ToDictionary(a => a.Id);
        var targetByCode = (await SisterCharts.AccountsOfAsync(_db, here, ct))
            .ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);

        int accountsAdded = 0, partiesAdded = 0;
        var problems = new List<string>();

        // Top-down, so every group is in place before the accounts under it.
        foreach (var account in plan.Accounts)
        {
            if (targetByCode.ContainsKey(account.Code)) continue;
            var failure = await SisterCharts.AddWithParentsAsync(_sender, _db, here, account, sourceById, targetByCode, ct);
            if (failure is null) accountsAdded++;
            else problems.Add($"{account.Code} {account.Name}: {failure}");
        }

        var toAdd = plan.Rows.Where(r => r.Result == SisterCharts.Added)
            .Select(r => (r.Kind, r.Code)).ToHashSet();

        foreach (var c in plan.Customers.Where(c => toAdd.Contains(("Customer", c.Code))))
        {
            var done = await _sender.Send(new CreateCustomerCommand(
                c.Code, c.Name, c.Phone, c.Email, c.Address, c.NTNCNIC, c.Province, c.RegistrationType,
                c.CreditLimit, 0m, c.SalesTaxRegistrationNo, c.Cnic, c.City, c.PrintName), ct);
            if (done.IsSuccess) partiesAdded++;
            else problems.Add($"Customer {c.Code} {c.Name}: {done.Error}");
        }

        foreach (var s in plan.Suppliers.Where(s => toAdd.Contains(("Supplier", s.Code))))
        {
            var done = await _sender.Send(new CreateSupplierCommand(
                s.Code, s.Name, s.Phone, s.Email, s.Address, s.CreditLimit, s.NTNCNIC, s.Province,
                s.RegistrationType, s.SalesTaxRegistrationNo, s.Cnic, s.City, s.PrintName), ct);
            if (done.IsSuccess) partiesAdded++;
            else problems.Add($"Supplier {s.Code} {s.Name}: {done.Error}");
        }

        var kept = plan.Rows.Count(r => r.Result == SisterCharts.Clash);
        var message = $"Copied from {plan.From}: {accountsAdded} account(s) added"
            + (request.IncludeParties ? $", {partiesAdded} customer(s) and supplier(s) added" : "")
            + (kept > 0 ? $"; {kept} code(s) used here by another name were left as they are" : "")
            + (problems.Count > 0 ? ". Not copied: " + string.Join("; ", problems) : ".");

        // Nothing added and something refused: the copy failed as a whole.
        if (accountsAdded == 0 && partiesAdded == 0 && problems.Count > 0)
            return Result.Failure<string>(message);

        if (accountsAdded > 0 || partiesAdded > 0)
            await _audit.LogAsync("Accounting", "ChartOfAccounts", null, AuditAction.Create, message, cancellationToken: ct);
        return Result.Success(message);
    }
}
