using Lornelor.Application.Common;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Builds FBR invoice line items from a sales invoice's stored lines. Each product is looked up
/// for its HS code, tax rate (18% when the item has none), sale type and UOM. The gap between the
/// line values and the invoice's value excluding sales tax is spread over the lines by value, and
/// the invoice's further tax is spread by value over the lines that aren't 3rd Schedule.
///
/// useSecondUnit bills a line in its display unit and quantity when it has them, after checking
/// that no line is missing the quantity FBR needs. When false, the line's own unit (or the item's)
/// and its base quantity are used.
/// </summary>
public static class FbrLinesFromInvoice
{
    public static Result<List<FbrLineItemInput>> Build(SalesInvoice invoice, IReadOnlyDictionary<Guid, Product> products, bool useSecondUnit = true)
    {
        // Deleted lines are skipped, and ordering by line number fixes which line is last and so
        // takes the rounding remainders below.
        var lines = invoice.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).ToList();

        if (lines.Count == 0)
        {
            return Result.Failure<List<FbrLineItemInput>>("it has no lines.");
        }

        // Any line whose FBR quantity is missing stops the whole invoice.
        if (useSecondUnit)
        {
            // The check falls back to the item's unit when the line has none, and each product
            // name is listed once however many lines it has.
            var missing = lines
                .Where(l => FbrUnitsOfMeasure.FbrQuantityMissing(
                    l.DisplayUnit,
                    l.DisplayQuantity,
                    !string.IsNullOrWhiteSpace(l.UnitOfMeasure)
                        ? l.UnitOfMeasure
                        : products.TryGetValue(l.ProductId, out var m) ? m.UnitOfMeasure : null))
                .Select(l => l.ProductName)
                .Distinct()
                .ToList();

            if (missing.Count > 0)
            {
                return Result.Failure<List<FbrLineItemInput>>(FbrUnitsOfMeasure.FbrQuantityMissingMessage(missing));
            }
        }

        // Indexes of the lines that aren't 3rd Schedule; the invoice's further tax is spread over
        // these. A 3rd-schedule line is taxed on its retail price instead.
        var thirdScheduleLines = new List<int>();

        var sales = lines
            .Select(l => Math.Round(l.Quantity * l.UnitPrice, 2) - l.DiscountAmount)
            .ToList();

        // The gap is never negative, so lines summing to less than the invoice value are all left
        // unchanged.
        var taxableSales = Math.Max(0m, sales.Sum() - invoice.ValueExcludingSalesTax);
        var salesSum = sales.Sum();

        var furtherTaxAllocated = 0m;

        var result = new List<FbrLineItemInput>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            // Any failed lookup or check fails the whole invoice, and no partial list is returned.
            if (!products.TryGetValue(line.ProductId, out var product))
            {
                return Result.Failure<List<FbrLineItemInput>>(
                    $"line {line.LineNumber} ({line.ProductName}) is a service or an item no longer in LORNELOR; post it from the invoice screen.");
            }

            if (string.IsNullOrWhiteSpace(product.HsCode))
            {
                return Result.Failure<List<FbrLineItemInput>>($"{product.Name} has no HS code. Add it to the item first.");
            }

            // Each line takes its value share of the gap, rounded to cents, and the last line
            // takes what is left so the shares add up exactly. For example, lines of 100.00 and
            // 50.00 with a 3.00 gap get 2.00 and 1.00. If every line is zero, the last line takes
            // the whole gap.
            var lineFurtherTax = i == lines.Count - 1
                ? taxableSales - furtherTaxAllocated
                : salesSum == 0 ? 0m : Math.Round(taxableSales * sales[i] / salesSum, 2);
            furtherTaxAllocated += lineFurtherTax;

            // The share comes off the line value and is added to the line's discount below.
            var netSales = sales[i] - lineFurtherTax;
            var rate = string.IsNullOrWhiteSpace(product.TaxRate) ? "18%" : product.TaxRate.Trim();
            // The line's own scenario decides the sale type first, then the item's.
            var catalogType = FbrScenarios.Resolve(line.FbrScenarioId)?.SaleType ?? FbrScenarios.Resolve(product.SaleType)?.SaleType ?? product.SaleType ?? string.Empty;
            var saleType = catalogType;
            var isScheduleThree = FbrSaleTypes.IsThirdSchedule(saleType);
            // Retail comes from the line, else from the item, times the base quantity even when
            // the display quantity is billed.
            var thirdScheduleRetail = Math.Round((line.RetailPrice > 0 ? line.RetailPrice : product.RetailPrice) * line.Quantity, 2, MidpointRounding.AwayFromZero);

            if (isScheduleThree && thirdScheduleRetail <= 0)
            {
                return Result.Failure<List<FbrLineItemInput>>($"{product.Name} is 3rd Schedule but has no retail price.");
            }

            // The display unit and quantity are billed when useSecondUnit is set and the line has
            // them; otherwise the line's own unit, then the item's.
            var useDisplay = useSecondUnit && line.DisplayQuantity is > 0 && !string.IsNullOrWhiteSpace(line.DisplayUnit);
            var unitText = useDisplay
                ? line.DisplayUnit!
                : !string.IsNullOrWhiteSpace(line.UnitOfMeasure)
                    ? line.UnitOfMeasure
                    : string.IsNullOrWhiteSpace(product.UnitOfMeasure) ? "Numbers, pieces, units" : product.UnitOfMeasure;

            // Unit text that isn't recognised stops the invoice rather than being sent as it is.
            if (!FbrUnitsOfMeasure.TryCanonical(unitText, out var unit))
            {
                return Result.Failure<List<FbrLineItemInput>>($"{product.Name}: \"{unitText.Trim()}\" isn't one of FBR's units. Set UOM (FBR) on the item, or post it from the invoice screen.");
            }

            // result.Count before Add is the index this line will get.
            if (!isScheduleThree)
            {
                thirdScheduleLines.Add(result.Count);
            }

            // A 3rd Schedule line's sales tax is worked out on its retail value, and other lines'
            // on their net value.
            result.Add(new FbrLineItemInput(
                product.HsCode.Trim(),
                product.Name,
                rate,
                unit,
                useDisplay ? line.DisplayQuantity!.Value : line.Quantity,
                netSales,
                isScheduleThree ? thirdScheduleRetail : 0m,
                FbrInvoiceBuilder.CalculateSalesTax(isScheduleThree ? thirdScheduleRetail : netSales, rate),
                0m,
                0m,
                0m,
                (line.SroScheduleNo ?? product.SroScheduleNo ?? string.Empty).Trim(),
                0m,
                line.DiscountAmount + lineFurtherTax,
                saleType.Trim(),
                (line.SroItemSerialNo ?? product.SroItemSerialNo ?? string.Empty).Trim(),
                null));
        }

        // This runs after all lines exist, since each share needs the total. For example, further
        // tax of 10.00 over 200.00 and 100.00 gives 6.67, then 3.33.
        var thirdScheduleSales = thirdScheduleLines.Sum(i => result[i].ValueSalesExcludingSt);
        var taxlineFurtherTax = 0m;

        for (var t = 0; t < thirdScheduleLines.Count; t++)
        {
            var i = thirdScheduleLines[t];
            var lineFurtherTax = t == thirdScheduleLines.Count - 1
                ? invoice.FurtherTaxAmount - taxlineFurtherTax
                : thirdScheduleSales == 0 ? 0m : Math.Round(invoice.FurtherTaxAmount * result[i].ValueSalesExcludingSt / thirdScheduleSales, 2);
            taxlineFurtherTax += lineFurtherTax;
            // A negative share is stored as zero.
            result[i] = result[i] with { FurtherTax = Math.Max(0m, lineFurtherTax) };
        }

        return Result.Success(result);
    }
}
