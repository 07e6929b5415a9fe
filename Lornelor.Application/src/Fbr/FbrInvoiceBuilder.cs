/*
 * Turns a company, customer, invoice number, date, options and line items into the JSON body for
 * FBR's invoice-posting request. BuildJson runs Validate first and only on success calls
 * BuildRequest and serializes the result. BuildRequest does no checking of its own, so a direct
 * caller gets whatever blanks the inputs hold. Seller and buyer fields pass through FbrBuyerRules
 * for digit stripping and province normalization, the date is clamped by FbrInvoiceDate, and each
 * line is mapped by ToItemRequest. CalculateSalesTax and TryParseRatePercent derive a tax amount
 * from a rate string such as "18%".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Fbr;

using Company = Lornelor.Domain.Entities.Company;

/// <summary>Builds and serializes the FBR <c>POST /invoices</c> request object.</summary>
public static class FbrInvoiceBuilder
{
    /// <summary>
    /// Shared across calls; indentation is off, so the body is written on one line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Returns the first validation message as a failure; utcNow replaces the current clock when
    /// given.
    /// </summary>
    public static Result<string> BuildJson(
        Company company,
        Customer customer,
        string invoiceNumber,
        DateTime invoiceDate,
        FbrInvoiceOptions options,
        IReadOnlyList<FbrLineItemInput> lines,
        DateTime? utcNow = null)
    {
        var validation = Validate(company, customer, options, lines);
        if (validation.IsFailure)
        {
            return Result.Failure<string>(validation.Error);
        }

        var request = BuildRequest(company, customer, invoiceNumber, invoiceDate, options, lines, utcNow);
        var json = JsonSerializer.Serialize(request, JsonOptions);
        return Result.Success(json);
    }

    /// <summary>
    /// The seller name falls back to the company Name when the trading name is blank, and
    /// invoiceRefNo falls back to the invoice number when the options give none.
    /// </summary>
    public static FbrInvoicePostRequest BuildRequest(
        Company company,
        Customer customer,
        string invoiceNumber,
        DateTime invoiceDate,
        FbrInvoiceOptions options,
        IReadOnlyList<FbrLineItemInput> lines,
        DateTime? utcNow = null)
    {
        var request = new FbrInvoicePostRequest
        {
            invoiceType = options.InvoiceType,
            // The invoice date is clamped to the Pakistan calendar day (see FbrInvoiceDate).
            invoiceDate = FbrInvoiceDate.Format(invoiceDate, utcNow ?? DateTime.UtcNow),
            sellerNTNCNIC = FbrBuyerRules.DigitsOnly(ResolveSellerNtnCnic(company)),
            sellerBusinessName = string.IsNullOrWhiteSpace(company.TradingName) ? company.Name : company.TradingName,
            sellerProvince = FbrBuyerRules.NormalizeProvince(company.State),
            sellerAddress = FormatCompanyAddress(company),
            buyerNTNCNIC = FbrBuyerRules.DigitsOnly(BuyerNumber(customer)),
            buyerBusinessName = customer.NameOnInvoice,
            buyerProvince = FbrBuyerRules.NormalizeProvince(customer.Province),
            buyerAddress = customer.Address ?? string.Empty,
            buyerRegistrationType = FbrBuyerRules.LooksUnregistered(customer.RegistrationType, customer.NTNCNIC)
                ? "Unregistered"
                : "Registered",
            invoiceRefNo = options.InvoiceRefNo ?? invoiceNumber,
            scenarioId = options.ScenarioId,
            items = lines.Select(ToItemRequest).ToList()
        };
        return request;
    }

    /// <summary>
    /// A non-blank NTNCNIC wins over Cnic; the result may be null or blank when both are empty.
    /// </summary>
    public static string? BuyerNumber(Customer customer) =>
        !string.IsNullOrWhiteSpace(customer.NTNCNIC) ? customer.NTNCNIC : customer.Cnic;

    public static FbrInvoiceItemRequest ToItemRequest(FbrLineItemInput line)
    {
        // Built from the unrounded inputs and rounded once at the end, e.g. 1000 + 180 + 30 + 0 +
        // 0 − 10 = 1200. Withheld sales tax and the fixed or retail price are not part of the
        // total.
        var totalValue = line.ValueSalesExcludingSt
            + line.SalesTaxApplicable
            + line.FurtherTax
            + line.ExtraTax
            + line.FedPayable
            - line.Discount;

        // Math.Round with no mode uses banker's rounding, so 2.345 becomes 2.34. Quantity keeps 4
        // decimals and money keeps 2. A zero extra tax is sent as an empty string, not 0.
        // petroleumLevyOn is set only for petroleum sale types and defaults to "Direct Sale".
        return new FbrInvoiceItemRequest
        {
            hsCode = line.HsCode,
            productDescription = line.ProductDescription,
            rate = line.Rate,
            uoM = line.UnitOfMeasure,
            quantity = Math.Round(line.Quantity, 4),
            valueSalesExcludingST = Math.Round(line.ValueSalesExcludingSt, 2),
            fixedNotifiedValueOrRetailPrice = Math.Round(line.FixedNotifiedValueOrRetailPrice, 2),
            salesTaxApplicable = Math.Round(line.SalesTaxApplicable, 2),
            salesTaxWithheldAtSource = Math.Round(line.SalesTaxWithheldAtSource, 2),
            extraTax = line.ExtraTax == 0m ? string.Empty : (object)Math.Round(line.ExtraTax, 2),
            furtherTax = Math.Round(line.FurtherTax, 2),
            sroScheduleNo = line.SroScheduleNo,
            fedPayable = Math.Round(line.FedPayable, 2),
            discount = Math.Round(line.Discount, 2),
            saleType = line.SaleType,
            sroItemSerialNo = line.SroItemSerialNo,
            petroleumLevyOn = FbrSaleTypes.IsPetroleum(line.SaleType)
                ? line.PetroleumLevyOn ?? "Direct Sale"
                : null as string,
            totalValues = Math.Round(totalValue, 2)
        };
    }

    /// <summary>
    /// A rate that does not parse gives 0 rather than a failure. For example, 1000 at "18%" gives
    /// 180.00.
    /// </summary>
    public static decimal CalculateSalesTax(decimal valueExcludingSt, string rate)
    {
        if (!TryParseRatePercent(rate, out var percent))
        {
            return 0m;
        }

        return Math.Round(valueExcludingSt * percent / 100m, 2);
    }

    /// <summary>
    /// Strips surrounding spaces and every trailing percent sign. The invariant culture makes
    /// "17.5" parse the same on any host. Text such as "Exempt" returns false with percent left at
    /// 0.
    /// </summary>
    public static bool TryParseRatePercent(string? rate, out decimal percent)
    {
        percent = 0m;
        if (string.IsNullOrWhiteSpace(rate))
        {
            return false;
        }

        return decimal.TryParse(
            rate.Trim().TrimEnd('%').Trim(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out percent);
    }

    /// <summary>
    /// The checks run in a fixed order and only the first failure is reported, so fixing one field
    /// can reveal the next.
    /// </summary>
    private static Result Validate(
        Company company,
        Customer customer,
        FbrInvoiceOptions options,
        IReadOnlyList<FbrLineItemInput> lines)
    {
        if (string.IsNullOrWhiteSpace(options.ScenarioId))
        {
            return Result.Failure("FBR scenario ID is required.");
        }

        if (string.IsNullOrWhiteSpace(ResolveSellerNtnCnic(company)))
        {
            return Result.Failure("Seller NTN/CNIC is required in company profile for FBR posting.");
        }

        if (string.IsNullOrWhiteSpace(company.State))
        {
            return Result.Failure("Seller province (State) is required in company profile for FBR posting.");
        }

        if (string.IsNullOrWhiteSpace(FormatCompanyAddress(company)))
        {
            return Result.Failure("Seller address is required in company profile for FBR posting.");
        }

        // The buyer number may be left out only for an unregistered buyer or end consumer.
        var buyerNumberRequired = !FbrBuyerRules.LooksUnregistered(customer.RegistrationType, null);
        // Null is passed as the number, so only the registration type decides whether a buyer
        // number is needed here.
        if (buyerNumberRequired && string.IsNullOrWhiteSpace(BuyerNumber(customer)))
        {
            return Result.Failure(
                "Buyer NTN/CNIC is required on the customer for FBR posting (it can be left out only for an unregistered buyer or end consumer).");
        }

        if (string.IsNullOrWhiteSpace(customer.Province))
        {
            return Result.Failure("Buyer province is required on the customer for FBR posting.");
        }

        if (string.IsNullOrWhiteSpace(customer.Address))
        {
            return Result.Failure("Buyer address is required on the customer for FBR posting.");
        }

        if (string.IsNullOrWhiteSpace(customer.RegistrationType))
        {
            return Result.Failure("Buyer registration type is required on the customer for FBR posting.");
        }

        // Scenario-specific buyer rules, checked before posting.
        var scenarioCheck = FbrBuyerRules.ValidateScenario(options.ScenarioId, customer.RegistrationType, customer.NTNCNIC);
        if (scenarioCheck.IsFailure)
        {
            return scenarioCheck;
        }

        if (lines.Count == 0)
        {
            return Result.Failure("At least one FBR line item is required.");
        }

        // The message quotes the line's description, so a blank description shows as ''.
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.HsCode))
            {
                return Result.Failure($"HS code is required for '{line.ProductDescription}'.");
            }

            if (string.IsNullOrWhiteSpace(line.Rate))
            {
                return Result.Failure($"Tax rate is required for '{line.ProductDescription}'.");
            }

            if (string.IsNullOrWhiteSpace(line.UnitOfMeasure))
            {
                return Result.Failure($"Unit of measure is required for '{line.ProductDescription}'.");
            }

            if (string.IsNullOrWhiteSpace(line.SaleType))
            {
                return Result.Failure($"Sale type is required for '{line.ProductDescription}'.");
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// NTN is preferred over CNIC. When both are blank the result is empty, which Validate rejects.
    /// </summary>
    private static string ResolveSellerNtnCnic(Company company) =>
        !string.IsNullOrWhiteSpace(company.NTN)
            ? company.NTN
            : !string.IsNullOrWhiteSpace(company.CNIC) ? company.CNIC : string.Empty;

    /// <summary>
    /// Blank parts are dropped, so a missing second line gives "Line1, City, State, Country". State
    /// is also sent separately as the seller province.
    /// </summary>
    private static string FormatCompanyAddress(Company company)
    {
        var parts = new[]
        {
            company.AddressLine1,
            company.AddressLine2,
            company.City,
            company.State,
            company.Country
        }.Where(p => !string.IsNullOrWhiteSpace(p));

        return string.Join(", ", parts);
    }
}
