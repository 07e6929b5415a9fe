/*
 * Handles the command that saves a company's statement setup: its layouts, two signatory names and
 * the accounts that take depreciation. The handler first checks permission and the tenant's
 * company. It then validates every layout line, and checks every depreciation account against the
 * company's chart of accounts. Finally it writes the new setup into the company's settings JSON
 * and saves it under the current user's name. The first failing check returns a failure Result,
 * and nothing is written before all checks pass.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed record SaveStatementSetupCommand(
    IReadOnlyList<StatementLayout> Layouts,
    string SignatoryOne,
    string SignatoryTwo,
    IReadOnlyList<DepreciationAccount> DepreciationAccounts) : IRequest<Result>;

public sealed class SaveStatementSetupCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<SaveStatementSetupCommand, Result>
{
    public async Task<Result> Handle(SaveStatementSetupCommand request, CancellationToken ct)
    {
        // Permission is checked before anything is read. The message PermissionGuard returns
        // becomes the failure text.
        if (PermissionGuard.Deny(currentUser, "CanManageCompany", "change the statement setup") is { } denied)
            return Result.Failure(denied);
        // With no company in the tenant scope, the handler stops with TenantScope's own failure
        // result.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("Company not found.");

        foreach (var l in request.Layouts)
        {
            if (string.IsNullOrWhiteSpace(l.Name)) return Result.Failure("Give each layout a name.");

            // Holds the keys seen so far in this layout only, compared without case, so "Net" and
            // "net" count as the same key.
            var above = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in l.Lines)
            {
                if (line.Type == StatementLineType.Sum)
                {
                    // Every key in a Sum formula must already be in the set. For "201+202-209",
                    // lines keyed 201, 202 and 209 must all sit above this line. A key that only
                    // appears further down fails.
                    foreach (var (key, _) in StatementMath.Parts(line.Formula))
                        if (!above.Contains(key))
                            return Result.Failure(
                                $"{l.Name}: \"{line.Caption}\" adds \"{key}\", which isn't a line above it.");
                }

                if (line.Type == StatementLineType.Accounts && string.IsNullOrWhiteSpace(line.Codes))
                    return Result.Failure($"{l.Name}: \"{line.Caption}\" has no accounts.");

                // The key is added only after its line is checked, so a Sum line can't refer to
                // itself. Keys are trimmed to match the trimmed parts that StatementMath.Parts
                // returns.
                if (!string.IsNullOrWhiteSpace(line.Key)) above.Add(line.Key.Trim());
            }
        }

        // Loads only four columns, untracked, once for all the depreciation checks below.
        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Code, a.Name, a.AccountType, a.IsGroup })
            .ToListAsync(ct);
        foreach (var d in request.DepreciationAccounts)
        {
            // Codes match exactly and with case, and the first matching account is used.
            var a = accounts.FirstOrDefault(x => x.Code == d.AccountCode);
            if (a is null) return Result.Failure($"There is no account {d.AccountCode}.");
            if (a.IsGroup || a.AccountType != AccountType.Expense)
                return Result.Failure(
                    $"{a.Name} can't take depreciation: choose an expense account that isn't a group.");
        }

        var options = CompanyOptions.Parse(company.SettingsJson);
        // The with-copies replace only the statement settings, so every other option in the
        // settings JSON carries over unchanged.
        var next = options with
        {
            Statements = options.Statements with
            {
                Layouts = request.Layouts.ToList(),
                SignatoryOne = request.SignatoryOne,
                SignatoryTwo = request.SignatoryTwo,
                DepreciationAccounts = request.DepreciationAccounts.ToList(),
            },
        };
        // The user id, when present, is the name recorded with the change. Otherwise the username
        // is used.
        var username = currentUser.UserId?.ToString() ?? currentUser.Username;
        company.SetSettings(next.ToJson(), username);
        await db.SaveChangesAsync(username, ct);

        return Result.Success();
    }
}
