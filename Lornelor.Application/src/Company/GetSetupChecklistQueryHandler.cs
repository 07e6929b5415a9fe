/*
 * Builds the ordered setup checklist for the current shop, marking each step done or not from the
 * shop's own data. It takes the company id from the tenant scope and loads a few company fields
 * without tracking. It then reads settings and runs existence or count queries on products, stock
 * ledger entries, customers and people. Steps are appended in the order they are returned, and two
 * of them depend on the shop: the FBR step needs a GST number, and the opening-stock step is left
 * out for pharmacies.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Company;

public sealed class GetSetupChecklistQueryHandler
    : IRequestHandler<GetSetupChecklistQuery, Result<IReadOnlyList<SetupStepDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ISettingsService _settings;

    public GetSetupChecklistQueryHandler(IApplicationDbContext db, ISettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    public async Task<Result<IReadOnlyList<SetupStepDto>>> Handle(
        GetSetupChecklistQuery request, CancellationToken ct)
    {
        // With no company in the current scope there is nothing to check, so the scope's own
        // failure result is returned.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SetupStepDto>>();

        // Only the fields the steps read are projected, and nothing is saved, so the row is not
        // tracked.
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => new { c.NTN, c.GSTNumber, c.AddressLine1, c.City, c.LogoPath, c.Industry })
            .FirstOrDefaultAsync(ct);
        if (company == null) return Result.Failure<IReadOnlyList<SetupStepDto>>("Shop not found.");

        // A blank GST number hides the FBR step entirely, even when a token is saved.
        var fbrIsOn = !string.IsNullOrWhiteSpace(company.GSTNumber);
        // The token is trimmed, so a token of only spaces leaves the FBR step not done.
        var token = (await _settings.GetAsync("Fbr.ApiToken", string.Empty, ct))?.Trim();
        var walkIn = "WALKIN";

        var steps = new List<SetupStepDto>
        {
            new("details", "Business details",
                "Your NTN, sales tax number and address, for invoices and FBR.",
                !string.IsNullOrWhiteSpace(company.NTN)
                    && !string.IsNullOrWhiteSpace(company.AddressLine1)
                    && !string.IsNullOrWhiteSpace(company.City),
                "company"),

            new("logo", "Your logo",
                "Printed on invoices, receipts and vouchers.",
                !string.IsNullOrWhiteSpace(company.LogoPath),
                "company"),
        };

        // A bank account, an IBAN, or the JazzCash number, any one is a place for the
        // customer to pay, so any one of them completes the step.
        var hasPaymentDetails = false;
        // All five keys are read on every call, because the right side of |= is always evaluated,
        // even after a match. For example, with only Invoice.Iban set, the flag becomes true on
        // the third key and stays true.
        foreach (var key in new[]
        {
            "Invoice.BankName", "Invoice.AccountTitle",
            "Invoice.Iban", "Invoice.AccountNumber",
            "Invoice.OtherPayment",
        })
        {
            hasPaymentDetails |= !string.IsNullOrWhiteSpace(await _settings.GetAsync(key, string.Empty, ct));
        }

        steps.Add(new SetupStepDto("payment-details", "How customers pay you",
            "Your bank account, IBAN or JazzCash, printed on every invoice.",
            hasPaymentDetails, "invoice-design"));

        if (fbrIsOn)
            steps.Add(new("fbr", "FBR digital invoicing",
                "Your FBR token, so invoices go to FBR.",
                !string.IsNullOrWhiteSpace(token),
                "fbr-settings"));

        steps.Add(new("product", "First product",
            "What you sell, with its price and tax.",
            await _db.Products.AnyAsync(p => p.CompanyId == companyId && !p.IsDeleted, ct),
            "products"));

        // A pharmacy carries its stock batch by batch as they arrive, there is no one
        // opening quantity to record, so it has no opening-stock step.
        if (company.Industry != CompanyIndustry.Pharmacy)
            steps.Add(new("opening-stock", "Opening stock",
                "What you have in stock today, at cost.",
                await _db.StockLedgerEntries.AnyAsync(
                    s => s.CompanyId == companyId
                      && s.ReferenceType == DocumentReferenceType.OpeningBalance, ct),
                "opening-stock"));

        // A customer whose code is "WALKIN" does not complete this step, and neither does a
        // deleted one.
        steps.Add(new("customer", "First customer",
            "With their NTN or CNIC for FBR, and opening balance if they owe you.",
            await _db.Customers.AnyAsync(x => x.CompanyId == companyId
                                          && !x.IsDeleted
                                          && x.Code != walkIn, ct),
            "customers"));

        // The owner isn't a person on the team, they're the account holder, so it
        // doesn't count towards it.
        var people = await AccountAccess.PeopleOf(_db, companyId)
            .CountAsync(u => !u.IsLornelorSupport, ct);
        steps.Add(new("team", "Your team",
            "Add the people who use LORNELOR, each with their own sign-in.",
            people > 1,
            "users"));

        return Result.Success<IReadOnlyList<SetupStepDto>>(steps);
    }
}
