using System;
using System.Linq;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Invoicing
{
    /// <summary>
    /// A plain commercial invoice: a document that carries no tax of any kind, printed without the
    /// particulars a tax invoice owes. The rule is kept in one place for every path a document takes to
    /// the printer.
    /// </summary>
    public static class PlainInvoice
    {
        /// <summary>
        /// True when no tax is charged on the document's date and the document carries no sales tax,
        /// further tax, FED or advance tax, so it is a plain commercial invoice.
        /// </summary>
        public static bool Applies(InvoiceDocumentDto doc, bool taxesOnItsDate)
        {
            // The date alone is not enough. A document dated when no tax is charged but carrying
            // any nonzero tax amount is still printed as a tax invoice.
            return !taxesOnItsDate
                && doc.TaxAmount == 0
                && doc.FurtherTaxAmount == 0
                && doc.FedPayableAmount == 0
                && doc.AdvanceTaxAmount == 0;
        }

        /// <summary>
        /// The document as it is printed, stripped of the particulars a tax invoice owes and a plain
        /// commercial invoice does not. Returned unchanged when the document is not one.
        /// </summary>
        public static InvoiceDocumentDto For(InvoiceDocumentDto doc, bool taxesOnItsDate)
        {
            // When the rule does not apply, the same instance comes back, not a copy. Callers must
            // not change it on the assumption that it is their own.
            return Applies(doc, taxesOnItsDate) ? Of(doc) : doc;
        }

        /// <summary>
        /// As <see cref="For(InvoiceDocumentDto, bool)"/>, taking whether tax is charged on the document's
        /// date from the company's feature options.
        /// </summary>
        public static InvoiceDocumentDto For(InvoiceDocumentDto doc, FeatureOptions features)
            => For(doc, features.ChargesTaxesOn(doc.DocumentDate));

        /// <summary>
        /// A copy of the document with the tax particulars withheld: the company's and the party's tax
        /// registration numbers, the buyer's tax-status details and the tax-authority reference. The
        /// document passed in is left unchanged.
        /// </summary>
        public static InvoiceDocumentDto Of(InvoiceDocumentDto doc)
        {
            // Each nested record gets its own `with` copy, so the Company, Party and SaleDetails
            // objects shared with the caller's document are not changed. A null SaleDetails stays
            // null. For the heading, a document with no heading whose kind is SalesInvoice and
            // whose status is "draft" still gets no heading, because the status check ignores
            // case.
            var blank = doc with
            {
                Company = doc.Company with { NTN = null, GSTNumber = null },
                Party = doc.Party with { TaxNumber = null, SalesTaxRegistrationNo = null },
                // The buyer's taxpayer-list statuses and advance-tax section are tax particulars too.
                SaleDetails = doc.SaleDetails is null
                    ? null
                    : doc.SaleDetails with { BuyerAtlStatus = null, BuyerAtlCheckedOn = null,
                        AdvanceTaxSection = null, BuyerOnIncomeTaxAtl = null, IncomeTaxAtlCheckedOn = null },
                TaxesApplied = false,
                FbrReference = null,
                // A heading set on the document is kept; otherwise a sales invoice that is not a draft is
                // headed "INVOICE".
                Heading = doc.Heading ?? (doc.Kind == InvoiceDocumentKind.Sales
                          && !string.Equals(doc.Status, "Draft", StringComparison.OrdinalIgnoreCase)
                        ? "INVOICE"
                        : null)
            };
            return blank;
        }
    }
}
