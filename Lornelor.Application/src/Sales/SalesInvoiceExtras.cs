using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The rule set for the extra fields on a sales invoice: extra charges (delivery, transport, ...),
/// reference numbers (LPO, challan, builty), the transporter and buyer tax-status flags, tagged
/// custom fields, and the product lines added to an invoice.
/// </summary>
internal static class SalesInvoiceExtras
{
    /// <summary>
    /// Records what goes on the invoice beside its lines: the references, the pass date, the buyer's tax status, the advance tax
    /// section, the scenario, the customer note, the delivery charge and the salesman.
    /// </summary>
    public static void Apply(SalesInvoice invoice, SalesInvoiceExtrasInput? extras, string? userId)
    {
        // With no extras the invoice keeps everything it already had.
        if (extras is null) return;

        // The references, pass date and buyer tax status are always passed on, even as nulls. The
        // setters guarded below are skipped when their input is null, so their stored values stay
        // as they were.
        invoice.SetReferences(extras.CustomerOrderNumber, extras.CustomerOrderDate, extras.DeliveryChallanNumber, extras.BuiltyNumber, extras.Transporter, userId);
        invoice.SetPassDate(extras.PassDate);
        invoice.SetBuyerAtl(extras.BuyerAtlStatus, extras.BuyerAtlCheckedOn, userId);
        if (extras.BuyerOnIncomeTaxAtl is not null)
            invoice.SetBuyerIncomeTaxAtl(extras.BuyerOnIncomeTaxAtl, extras.IncomeTaxAtlCheckedOn, userId);
        invoice.SetAdvanceTaxSection(extras.AdvanceTaxSection, userId);
        invoice.SetFbrScenario(extras.FbrScenarioId, userId);
        // Note and deliver-to are set as a pair: giving only one passes the other as null.
        if (extras.CustomerNote is not null || extras.DeliverTo is not null)
            invoice.SetCustomerNote(extras.CustomerNote, extras.DeliverTo, userId);
        if (extras.DeliveryCharges is { } dc)
            invoice.SetDeliveryCharges(dc, userId);
        if (extras.SalesmanId is not null)
            invoice.SetSalesman(extras.SalesmanId, extras.SalesmanName, userId);
    }

    /// <summary>
    /// The extra charges, the user-defined invoice fields and the tag, with the charges checked against the company setup,
    /// written onto the invoice. Returns an error message when an entered charge isn't set up, otherwise null.
    /// </summary>
    public static string? ApplyOwn(SalesInvoice invoice, SalesInvoiceExtrasInput? extras, FeatureOptions features, string? userId)
    {
        if (extras is null) return null;

        // A null list leaves the stored charges untouched. A list with nothing above zero clears
        // them: no JSON and a total of 0.
        if (extras.Charges is { } charges)
        {
            var setup = features.BillChargeList ?? [];
            var stored = new List<(string Name, string AccountCode, decimal Amount, string? Description)>();
            // Zero and negative amounts are dropped without being checked against the setup.
            foreach (var c in charges.Where(c => c.Amount > 0))
            {
                // Names match after trimming, ignoring case. The first setup entry wins, and its
                // own spelling is what gets stored.
                var def = setup.FirstOrDefault(d => string.Equals(d.Name.Trim(), c.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
                // Returns before anything is written, so the charges, custom fields and tag all
                // stay unchanged.
                if (def is null)
                    return $"The charge {c.Name} isn't set up. Add it in Company Settings › Sales, or take it off the invoice.";
                // Default decimal rounding goes to even at the midpoint: 12.345 becomes 12.34 and
                // 12.355 becomes 12.36.
                stored.Add((def.Name.Trim(), def.AccountCode, Math.Round(c.Amount, 2), InvoiceExtraData.CleanDescription(c.Description)));
            }
            // The total is the sum of the rounded amounts, so it matches the stored lines.
            invoice.SetExtraCharges(stored.Count == 0 ? null : InvoiceExtraData.ChargesJson(stored), stored.Sum(c => c.Amount), userId);
        }

        if (extras.CustomFields is { } fields)
        {
            // Blank names or values are skipped. Values are trimmed and cut to 500 characters;
            // names are only trimmed.
            var written = fields.Where(f => !string.IsNullOrWhiteSpace(f.Name) && !string.IsNullOrWhiteSpace(f.Value))
                .Select(f => f with { Name = f.Name.Trim(), Value = f.Value.Trim() is var v && v.Length > 500 ? v[..500] : f.Value.Trim() })
                .ToList();
            invoice.SetCustomFields(written.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(written), userId);
        }

        if (extras.Tag is not null)
            invoice.SetTag(extras.Tag, userId);

        return null;
    }

    /// <summary>The charges as extra credit lines, each to the account set against it.</summary>
    public static IEnumerable<JournalLineRequest> ChargeLines(SalesInvoice invoice) =>
        InvoiceExtraData.Postings(invoice.ExtraChargesJson).Select(c => new JournalLineRequest(c.AccountCode, 0m, c.Amount, c.Description));

    /// <summary>The rounding as its own line, so the books hang together when totals are rounded up or down (none where nothing was rounded).</summary>
    public static JournalLineRequest? RoundOffLine(SalesInvoice invoice)
    {
        const string roundingExpenseAccount = "6101098";
        // A positive round-off is credited. A negative one is debited at its size, so -0.40
        // becomes a 0.40 debit.
        if (invoice.RoundOffAmount > 0) return new JournalLineRequest(roundingExpenseAccount, 0m, invoice.RoundOffAmount, "Rounded off");
        if (invoice.RoundOffAmount < 0) return new JournalLineRequest(roundingExpenseAccount, -invoice.RoundOffAmount, 0m, "Rounded off");
        return null;
    }

    /// <summary>The account delivery posts to, when the chart offers one (otherwise 4101001).</summary>
    public static async Task<string> DeliveryAccountAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Only a live, non-group account counts; a deleted or group 6102001 falls back.
        var exists = await db.ChartOfAccounts.AnyAsync(a => a.CompanyId == companyId && a.Code == "6102001" && !a.IsDeleted && !a.IsGroup, ct);
        return exists ? "6102001" : "4101001";
    }

    /// <summary>One catalogue product as an invoice line, taking the product's values where the line leaves them out.</summary>
    public static SalesInvoiceLine ProductLine(Guid invoiceId, int lineNo, Product product, DocumentLineInput line, string? deviceId, string? userId)
    {
        var inputLine = new SalesInvoiceLine(invoiceId, lineNo, product.Id, product.Code, product.Name,
            line.Quantity, line.UnitPrice, deviceId, userId);
        inputLine.ApplyScheme(line.SchemeRate, line.DiscountAmount);
        inputLine.SetUnitOfMeasure(line.UnitOfMeasure ?? product.UnitOfMeasure);
        // The SRO pair comes whole from the line when either part was entered, otherwise whole
        // from the product. The two sources are never mixed.
        var sroEntered = line.SroScheduleNo is not null || line.SroItemSerialNo is not null;
        inputLine.SetSro(sroEntered ? line.SroScheduleNo : product.SroScheduleNo, sroEntered ? line.SroItemSerialNo : product.SroItemSerialNo);
        inputLine.SetFbrScenario(line.FbrScenarioId ?? product.SaleType);
        inputLine.SetRetailPrice(line.RetailPrice ?? product.RetailPrice);
        // Display quantity and tracking have no product fallback.
        inputLine.SetDisplayQuantity(line.DisplayQuantity, line.DisplayUnit);
        inputLine.SetLineDescription(line.LineDescription ?? product.Description);
        inputLine.SetTracking(line.BatchNo, line.ExpiryDate, line.Serials);
        return inputLine;
    }
}
