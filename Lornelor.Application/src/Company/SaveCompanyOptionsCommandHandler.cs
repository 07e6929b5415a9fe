using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company;

public sealed class SaveCompanyOptionsCommandHandler
    : IRequestHandler<SaveCompanyOptionsCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public SaveCompanyOptionsCommandHandler(
        IApplicationDbContext context, ICurrentUserService currentUser, IAuditService audit)
    {
        _context = context;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result> Handle(SaveCompanyOptionsCommand request,
        CancellationToken cancellationToken)
    {
        // Permission is checked before the company and before any validation, so unpermitted users
        // never see validation messages.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change company settings");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // "The date the taxes are switched from" can't be in the future — nothing could be
        // booked at the new rate until that far ahead and the value would simply stop working.
        if (request.Options.Features.TaxesChangedOn is { } activeFrom
            && activeFrom.Date > DateTime.Today.AddDays(1))
            return Result.Failure("The date taxes are switched from can't be in the future. "
                                  + "Choose today or an earlier date.");

        // Inclusive range: 0 and 4 are both allowed.
        var decimals = request.Options.DecimalPlaces;
        if (decimals is < 0 or > 4)
            return Result.Failure("Decimal places: use 0 to 4.");

        // Branch series: the prefix becomes part of every invoice number and of the printed
        // number, so it has to be short, plain and unique.
        foreach (var branch in request.Options.BranchSeries?.Values ?? Enumerable.Empty<BranchSeries>())
        {
            var suffix = (branch.Prefix ?? string.Empty) + (branch.Suffix ?? string.Empty);
            if (suffix.Any(ch => !char.IsLetterOrDigit(ch) && ch is not ('-' or '.' or '/' or '_'))
                || (branch.Prefix ?? string.Empty).Length > 12
                || branch.Digits is < 1 or > 9)
                return Result.Failure(
                    "A branch series: prefix up to 12 letters, digits and - / . _, and 1 to 9 digits.");
        }

        var branches = request.Options.BranchSeries;
        // Prefixes are compared trimmed and case-insensitively, so "ab " and "AB" clash. Blank
        // prefixes are skipped, so any number of branches may have none.
        if (branches is not null && branches.Values
                .Where(b => !string.IsNullOrWhiteSpace(b.Prefix))
                .GroupBy(b => b.Prefix.Trim().ToUpperInvariant()).Any(g => g.Count() > 1))
            return Result.Failure("Two warehouses have the same invoice prefix.");

        // A currency is its code and its rate for one table — anything else and the rate can't be
        // looked up, or two rows disagree about what the same code is worth.
        foreach (var currency in (request.Options.Currencies ?? []))
        {
            if (currency.Code.Length is < 2 or > 5
                || currency.Code.Any(c => !char.IsLetter(c))
                || currency.Rate <= 0)
                return Result.Failure(
                    "Each currency needs a code of 2 to 5 letters (USD, AED …) and a rate above zero.");
        }
        // Codes are compared case-insensitively, so "usd" and "USD" count as the same currency.
        if (request.Options.Currencies is { } currencyList
            && currencyList.GroupBy(c => c.Code.ToUpperInvariant()).Any(g => g.Count() > 1))
            return Result.Failure("A currency is listed twice.");

        if (request.Options.Purchase.Digits is < 1 or > 9)
            return Result.Failure("Purchase invoices: use 1 to 9 digits.");
        foreach (var suffix in new[] { request.Options.InvoiceNumbering.Suffix,
                                       request.Options.Purchase.Suffix })
        {
            // A null suffix is treated as empty and passes.
            if ((suffix ?? string.Empty).Any(ch => !char.IsLetterOrDigit(ch)
                    && ch is not ('-' or '.' or '/' or '_'))
                || (suffix ?? string.Empty).Length > 12)
                return Result.Failure(
                    "A suffix can have up to 12 letters, digits and - / . _ only.");
        }

        // Voucher numbers: 1 to 9 digits and a prefix and suffix of letters, digits and - / . _.
        foreach (var (name, voucher) in new[]
                 {
                     ("Receipt", request.Options.Receipt), ("Payment", request.Options.Payment),
                     ("Journal", request.Options.Journal), ("Quotation", request.Options.Quotation),
                     ("Sales order", request.Options.SalesOrder),
                     ("Purchase order", request.Options.PurchaseOrder),
                 })
        {
            if (voucher.Digits is < 1 or > 9)
                return Result.Failure($"{name} vouchers: use 1 to 9 digits.");
            if ((voucher.Prefix + voucher.Suffix).Any(ch => !char.IsLetterOrDigit(ch)
                    && ch is not ('-' or '.' or '/' or '_')))
                return Result.Failure(
                    $"{name} vouchers: the prefix and suffix can have letters, digits and - / . _ only.");
        }

        // Bill charges: a short list, a real name each, no duplicates.
        var charges = request.Options.Features.BillChargeList ?? [];
        if (charges.Count > 10)
            return Result.Failure("Bill charges: up to 10.");
        if (charges.Any(c => string.IsNullOrWhiteSpace(c.Name) || c.Name.Trim().Length > 40))
            return Result.Failure("Each bill charge needs a name of up to 40 letters.");
        // Safe to trim here because the previous check already rejected blank or null names.
        if (charges.GroupBy(c => c.Name.Trim().ToUpperInvariant())
                .Any(g => g.Count() > 1))
            return Result.Failure("A bill charge is listed twice.");

        // Every charge is booked to an existing account of the company that can carry an
        // amount: not a group, not an asset, and not Creditors.
        foreach (var charge in charges)
        {
            // One query per charge, at most 10 because of the count check above. The name checks
            // run first, so Name is non-null here.
            if (await _context.ChartOfAccounts.AsNoTracking().Where(a =>
                    a.CompanyId == companyId && a.Code == charge.AccountCode && !a.IsDeleted)
                .Select(a => new { a.IsGroup, a.AccountType })
                .FirstOrDefaultAsync(cancellationToken) is not { } account)
                return Result.Failure(
                    $"Bill charge {charge.Name.Trim()}: choose the account it is booked to.");
            // Besides groups and asset types, one account code is refused by its code alone,
            // whatever its type.
            if (account.IsGroup || account.AccountType is AccountType.Asset
                or AccountType.FixedAsset or AccountType.BankOrCash
                || charge.AccountCode == "2101001")
                return Result.Failure(
                    $"Bill charge {charge.Name.Trim()}: book it to an income, expense or liability "
                    + "account, not a group, an asset or Creditors.");
        }

        // Invoice columns: free names, short and unique.
        var fields = request.Options.Features.InvoiceFieldNames ?? [];
        if (fields.Count > 20)
            return Result.Failure("Invoice fields: up to 20.");
        if (fields.Any(f => string.IsNullOrWhiteSpace(f) || f.Trim().Length > 40))
            return Result.Failure("Each invoice field needs a name of up to 40 letters.");
        // Duplicates ignore case and surrounding spaces, so "Ref" and " REF" are the same field.
        if (fields.GroupBy(f => f.Trim().ToUpperInvariant()).Any(g => g.Count() > 1))
            return Result.Failure("An invoice field is listed twice.");
        // Problem returns null when the messages are acceptable, otherwise the text to show.
        var messagesProblem = request.Options.Messages.Problem();
        if (messagesProblem is not null) return Result.Failure(messagesProblem);
        if ((request.Options.Features.InvoiceEmailSubject?.Length ?? 0) > 150)
            return Result.Failure("The invoice email subject can be up to 150 letters.");

        // Loaded with tracking, unlike the account lookups, so the change made by SetSettings is
        // picked up by SaveChangesAsync.
        var company = await _context.Companies
            .FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company is null) return Result.Failure("No active company.");

        // The month-closing switches are switched on automatically once a month is closed —
        // this screen doesn't ask for them, so keep whatever was saved rather than letting a
        // save that didn't set them switch them back off.
        var previous = CompanyOptions.Parse(company.SettingsJson);
        // Falls back to the user name when there is no user id; the same value stamps the settings
        // and the save.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var saved = request.Options with { MonthClosing = previous.MonthClosing };
        company.SetSettings(saved.ToJson(), user);
        // The audit entry is written only after the save returns, so a failed save leaves no audit
        // record.
        await _context.SaveChangesAsync(user, cancellationToken);
        await _audit.LogAsync("Company", "CompanySettings", company.Id,
            AuditAction.Updated, "Changed company settings.", previous, request.Options,
            cancellationToken);

        return Result.Success();
    }
}
