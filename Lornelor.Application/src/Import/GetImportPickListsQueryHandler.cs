/*
 * Builds the pick lists and lookup details an import screen needs for the current company:
 * customer and product names, FBR units of measure, and tax details for each product and customer.
 * Customers and products are loaded without tracking, filtered to the company's active, undeleted
 * rows, sorted by name and cut to one row per name, ignoring case. When the request asks for it
 * and a buyer-tax checker is present, registered customers are first checked live. Those live
 * results then override the Active Taxpayer list when each customer's tax status is worked out.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Import;

public sealed class GetImportPickListsQueryHandler(
    IApplicationDbContext context,
    IIncomeTaxAtl? atl = null,
    IBuyerTaxCheck? buyerTax = null)
    : IRequestHandler<GetImportPickListsQuery, Result<ImportPickLists>>
{
    /// <summary>
    /// Returns the tenant scope's missing-company result when no company id is set; otherwise it
    /// always succeeds.
    /// </summary>
    public async Task<Result<ImportPickLists>> Handle(GetImportPickListsQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<ImportPickLists>();

        var customers = (await context.Customers
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken))
            .DistinctBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

        var products = (await context.Products
            .AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken))
            .DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        var options = await CompanyOptions.LoadAsync(context, companyId, cancellationToken);
        var fbrOn = options.Features.FbrIntegration;

        // When asked, check each registered customer with the FBR, one at a time.
        var live = new Dictionary<Guid, BuyerTaxStatus>();
        if (request.CheckWithFbr && buyerTax is not null)
        {
            foreach (var c in customers)
            {
                // End consumers carry no NTN/CNIC, so there is nothing to look up.
                if (FbrBuyerRules.IsEndConsumer(c.RegistrationType)) continue;
                if (SalesTaxAtlCheck.NumbersOf(c.NTNCNIC, c.Cnic, c.SalesTaxRegistrationNo).Count == 0) continue;
                // Checks are awaited one after another, so the time taken grows with the number of
                // registered customers.
                live[c.Id] = await buyerTax.CheckAsync(c, DateTime.Today, cancellationToken);
            }
        }

        var productInfo = products.Select(p =>
        {
            var scenario = FbrScenarios.Resolve(p.SaleType);
            // A blank tax rate is read as 18%, and a rate that fails to parse becomes 0.
            var parsedRate = FbrInvoiceBuilder.TryParseRatePercent(string.IsNullOrWhiteSpace(p.TaxRate) ? "18%" : p.TaxRate, out var rate) ? rate : 0m;
            return new ImportProductInfo(
                p.Name,
                p.HsCode,
                scenario is null ? p.SaleType : $"{scenario.ScenarioId} · {scenario.SaleType}",
                parsedRate,
                p.SalePrice,
                SalesInvoiceImport.IsThirdSchedule(p),
                p.RetailPrice,
                string.IsNullOrWhiteSpace(p.SecondUnit) ? p.UnitOfMeasure : p.SecondUnit,
                p.SroScheduleNo,
                p.SroItemSerialNo);
        }).ToList();

        var customerInfo = customers.Select(c =>
        {
            // Income-tax status from the Active Taxpayer list; a live check, where one
            // was made, takes precedence.
            bool? incomeTaxActive = null;
            if (atl is not null)
            {
                // Any number found on the list marks the customer active and ends the loop. A
                // false reading holds only if no later number hits, and a lookup that throws
                // counts as unknown and keeps the earlier reading, so "false, then throws" still
                // gives false.
                foreach (var number in SalesTaxAtlCheck.NumbersOf(c.NTNCNIC, c.Cnic, c.SalesTaxRegistrationNo))
                {
                    bool? hit;
                    try { hit = atl.Contains(number); }
                    catch (Exception) { hit = null; }
                    if (hit == true) { incomeTaxActive = true; break; }
                    if (hit == false) incomeTaxActive = false;
                }
            }
            bool? salesTaxActive = null;

            if (live.TryGetValue(c.Id, out var status))
            {
                salesTaxActive = status.SalesTaxActive;
                // The live sales-tax reading replaces the unknown default, while a null live
                // income-tax reading falls back to the list result.
                incomeTaxActive = status.IncomeTaxActive ?? incomeTaxActive;
            }

            var (incomeTax, advTax, advTaxRate) = BuyerTaxRules.For(c, new BuyerTaxStatus(salesTaxActive, incomeTaxActive), options.AdvanceTaxRates);
            var reg = BuyerTaxRules.RegistrationOf(c);
            return new ImportCustomerInfo(
                c.Name,
                reg,
                incomeTax,
                advTaxRate,
                Sales.AdvanceTax.ToCode(advTax),
                StatusLabel(incomeTaxActive),
                FbrBuyerRules.DigitsOnly(c.NTNCNIC ?? c.Cnic),
                FbrBuyerRules.NormalizeProvince(c.Province),
                StatusLabel(salesTaxActive));
        }).ToList();

        var picks = new ImportPickLists(
            [.. customers.Select(c => c.Name)],
            [.. products.Select(p => p.Name)],
            [.. FbrUnitsOfMeasure.All])
        {
            ProductInfo = productInfo,
            CustomerInfo = customerInfo,
            FbrOn = fbrOn,
            CheckedWithFbrOn = live.Count > 0 ? DateTime.Now : null,
        };

        return Result.Success(picks);
    }

    /// <summary>What a portal yes/no/unknown reading means once it is told to a user.</summary>
    internal static string StatusLabel(bool? on) => on switch
    {
        true => "Active",
        false => "Not on list",
        null => "Unknown",
    };
}
