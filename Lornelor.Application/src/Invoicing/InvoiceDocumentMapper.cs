/*
 * Converts a saved sales or purchase invoice, with its company, party and already-built lines,
 * into one printable document shape. Both entry points share the company mapping and the status
 * wording. Sales invoices copy their own tax percents and dispatch details. Purchase invoices have
 * no FED or FBR number, so those slots are filled with zero and null, and their sales tax percent
 * is derived from the taxed value and the tax amount.
 */
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Invoicing;

// Turns a saved document into the printable shape.
internal static class InvoiceDocumentMapper
{
    /// <summary>
    /// The note is CustomerNote, or Description only when CustomerNote is null; an empty
    /// CustomerNote still wins. TaxesApplied is true when any tax amount is above zero or the sales
    /// tax percent is set, so an invoice with every tax at zero prints as untaxed. Extra charges
    /// and custom fields are read from their stored JSON.
    /// </summary>
    public static InvoiceDocumentDto FromSales(
        SalesInvoice invoice,
        Domain.Entities.Company company,
        InvoicePartyDocumentDto party,
        IReadOnlyList<InvoiceLineDocumentDto> lines) =>
        new(
            InvoiceDocumentKind.Sales,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            FormatStatus(invoice.Status),
            FormatPaymentStatus(invoice.PaymentStatus),
            MapCompany(company),
            party,
            lines,
            invoice.SubTotal,
            invoice.TaxAmount,
            invoice.FurtherTaxAmount,
            invoice.FedPayableAmount,
            invoice.AdvanceTaxAmount,
            invoice.DiscountAmount,
            invoice.TotalAmount,
            invoice.CustomerNote ?? invoice.Description,
            invoice.FbrInvoiceNumber,
            invoice.DueDate,
            invoice.SalesTaxPercent,
            invoice.FurtherTaxPercent,
            invoice.FedPercent,
            invoice.AdvanceTaxPercent,
            invoice.DiscountPercent,
            new InvoiceSaleDetailsDto(
                FormatTerm(invoice),
                invoice.CustomerOrderNumber,
                invoice.CustomerOrderDate,
                invoice.DeliveryChallanNumber,
                invoice.BuiltyNumber,
                invoice.Transporter,
                invoice.BuyerAtlStatus,
                invoice.BuyerAtlCheckedOn,
                invoice.AdvanceTaxSection,
                invoice.BuyerOnIncomeTaxAtl,
                invoice.IncomeTaxAtlCheckedOn,
                invoice.SalesmanName,
                invoice.PassDate),
            TaxesApplied: invoice.TaxAmount > 0 || invoice.FurtherTaxAmount > 0
                || invoice.FedPayableAmount > 0 || invoice.AdvanceTaxAmount > 0
                || invoice.SalesTaxPercent > 0,
            AmountPaid: invoice.PaidAmount,
            DeliverTo: invoice.DeliverTo,
            DeliveryCharges: invoice.DeliveryCharges,
            ExtraCharges: InvoiceExtraData.Charges(invoice.ExtraChargesJson),
            CustomFields: InvoiceExtraData.Fields(invoice.CustomFieldsJson),
            RoundOff: invoice.RoundOffAmount);

    // Term for a printed invoice: the payment mode when one is recorded, otherwise
    // the gap between invoice date and due date.
    private static string FormatTerm(SalesInvoice invoice) => invoice.PaymentMode switch
    {
        Domain.Enums.InvoicePaymentMode.Cash => "Cash",
        Domain.Enums.InvoicePaymentMode.Bank => "Bank transfer",
        _ => InvoiceTerms.Credit(invoice.InvoiceDate, invoice.DueDate),
    };

    /// <summary>
    /// TaxesApplied is always true here, and there is no round-off, delivery or extra-charge data.
    /// The notes slot carries the supplier references built by PurchaseNotes.
    /// </summary>
    public static InvoiceDocumentDto FromPurchase(
        PurchaseInvoice invoice,
        Domain.Entities.Company company,
        InvoicePartyDocumentDto party,
        IReadOnlyList<InvoiceLineDocumentDto> lines) =>
        new(
            InvoiceDocumentKind.Purchase,
            invoice.DocumentNumber,
            invoice.InvoiceDate,
            FormatStatus(invoice.Status),
            FormatPaymentStatus(invoice.PaymentStatus),
            MapCompany(company),
            party,
            lines,
            invoice.SubTotal,
            invoice.TaxAmount,
            invoice.FurtherTaxAmount,
            0,
            invoice.AdvanceTaxAmount,
            invoice.DiscountAmount,
            invoice.TotalAmount,
            PurchaseNotes(invoice),
            null,
            invoice.DueDate,
            SalesTaxPercent: InvoiceTaxCalculator.PercentFromAmount(
                invoice.ValueExcludingSalesTax, invoice.TaxAmount),
            FurtherTaxPercent: invoice.FurtherTaxPercent,
            FedPercent: 0,
            AdvanceTaxPercent: invoice.AdvanceTaxPercent,
            DiscountPercent: invoice.DiscountPercent,
            SaleDetails: PurchaseDispatch(invoice),
            TaxesApplied: true,
            AmountPaid: invoice.PaidAmount);

    // The order, challan and bilty from a purchase, so the print shows the same
    // dispatch details it carries. Null when none were recorded.
    private static InvoiceSaleDetailsDto? PurchaseDispatch(PurchaseInvoice invoice)
    {
        // Only a null value counts as unrecorded; an empty string still produces the details.
        if (invoice.OrderNumber is null && invoice.DeliveryChallanNumber is null
            && invoice.BuiltyNumber is null && invoice.Transporter is null
            && invoice.AdvanceTaxSection is null && invoice.PassDate is null) return null;

        // The slots that purchases lack are filled with an empty term, a default customer order
        // date, null ATL status, null salesman and default income-tax values.
        return new InvoiceSaleDetailsDto(
            string.Empty,
            invoice.OrderNumber, default,
            invoice.DeliveryChallanNumber,
            invoice.BuiltyNumber,
            invoice.Transporter,
            null, null,
            invoice.AdvanceTaxSection,
            default, default, null,
            invoice.PassDate);
    }

    private static string? PurchaseNotes(PurchaseInvoice invoice)
    {
        // The parts are added in a fixed order: bill number, FBR invoice number, then free notes.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(invoice.SupplierBillNumber))
            parts.Add($"Supplier's bill no.: {invoice.SupplierBillNumber}");
        if (!string.IsNullOrWhiteSpace(invoice.SupplierFbrInvoiceNumber))
            parts.Add($"Supplier's FBR invoice no.: {invoice.SupplierFbrInvoiceNumber}");
        if (!string.IsNullOrWhiteSpace(invoice.Notes)) parts.Add(invoice.Notes);
        // For example, bill number B-12 and the notes "Urgent" give "Supplier's bill no.:
        // B-12\nUrgent"; with all three blank the result is null.
        return parts.Count > 0 ? string.Join("\n", parts) : null;
    }

    private static InvoiceCompanyDocumentDto MapCompany(Domain.Entities.Company company)
    {
        // Blank parts are dropped before joining, so AddressLine1 "12 Main St" and a City, with
        // all other parts empty, give "12 Main St, City"; with no parts the address is an empty
        // string.
        var address = string.Join(", ", new[]
        {
            company.AddressLine1, company.AddressLine2, company.City,
            company.State, company.PostalCode, company.Country,
        }.Where(p => !string.IsNullOrWhiteSpace(p)));

        // Mobile is used only when Phone is null; an empty Phone is kept.
        return new InvoiceCompanyDocumentDto(
            company.Name,
            company.TradingName,
            company.Slogan,
            company.NTN,
            company.GSTNumber,
            company.Phone ?? company.Mobile,
            company.Email,
            company.Website,
            address,
            company.CurrencySymbol);
    }

    /// <summary>
    /// Any status without its own wording prints the enum's ToString text.
    /// </summary>
    private static string FormatStatus(Domain.Enums.DocumentStatus status) => status switch
    {
        Domain.Enums.DocumentStatus.Draft => "Draft",
        Domain.Enums.DocumentStatus.Confirmed => "Confirmed",
        Domain.Enums.DocumentStatus.Voided => "Voided",
        _ => status.ToString(),
    };

    /// <summary>
    /// Partial prints as "Partially paid"; any other status without its own wording prints the
    /// enum's ToString text.
    /// </summary>
    private static string FormatPaymentStatus(Domain.Enums.PaymentStatus status) => status switch
    {
        Domain.Enums.PaymentStatus.Unpaid => "Unpaid",
        Domain.Enums.PaymentStatus.Partial => "Partially paid",
        Domain.Enums.PaymentStatus.Paid => "Paid",
        _ => status.ToString(),
    };
}
