/*
 * Builds one month's sales tax return for the company in tenant scope. The result is a sales
 * register, a purchase register and the total sales tax withheld on payment vouchers. The month is
 * a half-open window [from, to) applied to each document date. Invoice lines come from sending
 * GetSalesInvoiceDocumentQuery through the mediator for each invoice and splitting the result with
 * InvoiceLineTaxes.For. Customer returns and credit notes follow on the sales side. Bills, goods
 * declarations, supplier returns, debit notes, taxed vouchers and landed charges make up the
 * purchase side. Credit-side rows carry negated value and tax so they offset the sales and
 * purchases they reverse.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Invoicing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Tax;

/// <summary>Sales-side return for a month, taken from the system's own documents.
/// The purchase register is carried with it.</summary>
public record GetSalesTaxReturnQuery(int Year, int Month) : IRequest<Result<SalesTaxReturnDto>>;

public sealed partial class GetSalesTaxReturnQueryHandler : IRequestHandler<GetSalesTaxReturnQuery, Result<SalesTaxReturnDto>>
{
    public async Task<Result<SalesTaxReturnDto>> Handle(GetSalesTaxReturnQuery request, CancellationToken ct)
    {
        // Nothing is queried without a company in scope; TenantScope supplies the failure result
        // for that case.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<SalesTaxReturnDto>();

        // Checking the bounds before building the DateTime means an out-of-range month returns a
        // failure Result instead of throwing from the constructor. For example, Month 13 fails
        // here.
        if (request.Month is < 1 or > 12 || request.Year is < 2000 or > 2100)
            return Result.Failure<SalesTaxReturnDto>("Choose a month.");

        // The window is half-open: later queries use >= from and < to. A time late on the last day
        // still counts. For Month 12, AddMonths rolls to month 1 of Year + 1.
        var from = new DateTime(request.Year, request.Month, 1);
        var to = from.AddMonths(1);

        // The seller's own province, shown on every row.
        var ownProvince = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => c.State)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // Only invoices that have gone out — a draft is not yet a sale.
        var invoiceIds = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId
                     && i.InvoiceDate >= from && i.InvoiceDate < to
                     && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber)
            .Select(i => i.Id)
            .ToListAsync(ct);

        // Customer details are carried so the row shows the person on file.
        var customerLookup = await _db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .Select(c => new { c.Id, c.RegistrationType, c.NTNCNIC, c.Cnic, c.Province })
            .ToDictionaryAsync(c => c.Id, ct);

        // The earlier query kept only ids so their date-then-number order could drive the loop.
        // This one maps each id to its nullable CustomerId. An id missing from the map yields null
        // through GetValueOrDefault.
        var sourceInvoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.Id))
            .Select(i => new { i.Id, i.CustomerId })
            .ToDictionaryAsync(i => i.Id, i => i.CustomerId, ct);

        var rows = new List<SalesRegisterRow>();

        // One mediator call is made per invoice, in the order of invoiceIds, so sales rows come
        // out sorted by date and then invoice number.
        foreach (var id in invoiceIds)
        {
            var r = await _mediator.Send(new GetSalesInvoiceDocumentQuery(id), ct);
            // An invoice whose document cannot be built is left out of the register without any
            // error reaching the caller.
            if (r.IsFailure) continue;
            var doc = r.Value;

            var customerId = sourceInvoices.GetValueOrDefault(id);
            var c = customerId.HasValue ? customerLookup.GetValueOrDefault(customerId.Value) : null;

            // The buyer's details ride down each line.
            var buyerTax = c?.NTNCNIC ?? doc.Party.TaxNumber ?? "";
            // Customer-record values win over the party printed on the document, with "" only as
            // the last fallback. BuyerType gets the same tax number, but before the "" fallback,
            // so it may receive null.
            var buyerCnic = c?.Cnic ?? doc.Party.Cnic ?? "";
            var buyerType = BuyerType(c?.RegistrationType, c?.NTNCNIC ?? doc.Party.TaxNumber);
            var buyerProvince = c?.Province ?? doc.Party.Province ?? "";

            // valueTotal, the sum of value excluding tax across the lines, is the denominator for
            // sharing the document's further tax.
            var lines = InvoiceLineTaxes.For(doc);
            var valueTotal = lines.Sum(l => l.ValueExcludingTax);

            // Further tax is shared across the lines by their share of value.
            foreach (var x in lines)
            {
                // Each line gets further tax in proportion to its value, rounded to 2 places per
                // line. Example: FurtherTaxAmount 30 with lines valued 100 and 200 (total 300)
                // gives 10.00 and 20.00. Per-line rounding can leave the shares a cent off the
                // total. A zero total gives 0 to every line.
                var further = valueTotal == 0 ? 0
                    : Math.Round(doc.FurtherTaxAmount * x.ValueExcludingTax / valueTotal, 2);

                // Province of supply is always the seller's own province, and each row is labelled
                // "Sale Invoice".
                rows.Add(new SalesRegisterRow(
                    buyerTax, buyerCnic, doc.Party.Name, buyerType, ownProvince, buyerProvince, "Sale Invoice", doc.DocumentNumber, doc.DocumentDate,
                    x.Line.HsCode ?? "", x.TypeOfSale, x.RateText, x.Line.Description,
                    x.Line.Quantity, x.Line.UnitOfMeasure ?? "", x.ValueExcludingTax,
                    x.Line.RetailValue, x.SalesTax, further,
                    x.Line.SroScheduleNo ?? "", x.Line.SroItemSerialNo ?? ""));
            }
        }

        // Returns are credit, so the value and tax columns run negative.
        var returns = await _db.CustomerReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && r.ReturnDate >= from && r.ReturnDate < to
                        && r.Status != DocumentStatus.Cancelled && r.Status != DocumentStatus.Draft)
            .Select(r => new { r.DocumentNumber, r.ReturnDate, r.CustomerId, r.TotalAmount, r.TaxAmount, r.RoundOffAmount, r.SalesInvoiceId })
            .ToListAsync(ct);

        // The return's tax is split by the shares of the invoice it unwinds.
        var roundIds = returns.Where(r => r.SalesInvoiceId.HasValue).Select(r => r.SalesInvoiceId!.Value).Distinct().ToList();
        // All adds sales, further, FED and advance tax on the linked invoice, and is the
        // denominator for splitting a return's tax.
        var roundLookup = await _db.SalesInvoices.AsNoTracking()
            .Where(i => roundIds.Contains(i.Id))
            .Select(i => new { i.Id, i.TaxAmount, i.FurtherTaxAmount, All = i.TaxAmount + i.FurtherTaxAmount + i.FedPayableAmount + i.AdvanceTaxAmount })
            .ToDictionaryAsync(i => i.Id, ct);

        // Names are fetched by the customer ids on the returns themselves. A customer absent from
        // this map is shown as "Customer".
        var returnCustomerIds = returns.Select(r => r.CustomerId).Distinct().ToList();
        var returnCustomerNames = await _db.Customers.AsNoTracking()
            .Where(c => returnCustomerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        foreach (var r in returns)
        {
            // c is null when the customer is not in the company's customer lookup, which leaves
            // the registration columns blank.
            var c = customerLookup.GetValueOrDefault(r.CustomerId);
            var inv = r.SalesInvoiceId.HasValue ? roundLookup.GetValueOrDefault(r.SalesInvoiceId.Value) : null;

            // Shared between sales tax and further tax in proportion to the invoice's tax —
            // all of it as sales tax when the invoice is unknown or carried no tax.
            var tax = inv is { All: > 0 } ? Math.Round(r.TaxAmount * inv.TaxAmount / inv.All, 2) : r.TaxAmount;
            // Example: return tax 18 against an invoice with tax 15, further 3, FED 2 and advance
            // 0 (All 20) gives tax 13.50 and further 2.70. The remaining 1.80, the FED share, goes
            // in neither column.
            var further = inv is { All: > 0 } ? Math.Round(r.TaxAmount * inv.FurtherTaxAmount / inv.All, 2) : 0m;

            // Value excluding tax is derived from the return total. Total 118, tax 18 and
            // round-off 0 gives -100. Quantity and retail value are 0 because no line detail is
            // read.
            rows.Add(new SalesRegisterRow(
                c?.NTNCNIC ?? "", c?.Cnic ?? "", returnCustomerNames.GetValueOrDefault(r.CustomerId, "Customer"),
                BuyerType(c?.RegistrationType, c?.NTNCNIC), ownProvince, c?.Province ?? "", "Credit Note", r.DocumentNumber, r.ReturnDate, "", "", "", "Goods returned",
                0m, "", -(r.TotalAmount - r.TaxAmount - r.RoundOffAmount), 0m, -tax, -further, "", ""));
        }

        // Only notes with positive tax are reported, and deleted notes are skipped.
        var notes = await _db.CustomerCreditNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted && n.CreditDate >= from && n.CreditDate < to && n.TaxAmount > 0)
            .OrderBy(n => n.CreditDate).ThenBy(n => n.DocumentNumber)
            .Select(n => new { n.DocumentNumber, n.CreditDate, n.CustomerId, n.SubTotal, n.TaxAmount, n.SalesInvoiceId })
            .ToListAsync(ct);
        // A note against a sale took back its share of the sale's further tax, as it was booked.
        var noteSaleIds = notes.Where(n => n.SalesInvoiceId.HasValue).Select(n => n.SalesInvoiceId!.Value).Distinct().ToList();
        // Whole invoice entities are loaded because Sales.OtherTaxes.Share takes the sale itself
        // to work out the further tax the note took back.
        var noteSales = await _db.SalesInvoices.AsNoTracking().Where(i => noteSaleIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        var noteCustomerIds = notes.Select(n => n.CustomerId).Distinct().ToList();
        var noteCustomerNames = await _db.Customers.AsNoTracking()
            .Where(c => noteCustomerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        foreach (var n in notes)
        {
            var c = customerLookup.GetValueOrDefault(n.CustomerId);
            // The further-tax column is the negated FurtherTax share for the note's SubTotal. It
            // is 0 when the note has no linked sale or that sale was not found.
            rows.Add(new SalesRegisterRow(
                c?.NTNCNIC ?? "", c?.Cnic ?? "", noteCustomerNames.GetValueOrDefault(n.CustomerId, "Customer"),
                BuyerType(c?.RegistrationType, c?.NTNCNIC), ownProvince, c?.Province ?? "", "Credit Note", n.DocumentNumber, n.CreditDate, "", "", "", "Credit note",
                0m, "", -n.SubTotal, 0m, -n.TaxAmount,
                n.SalesInvoiceId is { } saleId && noteSales.TryGetValue(saleId, out var sale) ? -Sales.OtherTaxes.Share(sale, n.SubTotal).FurtherTax : 0m, "", ""));
        }

        // Purchase side: bills, goods declarations, supplier returns, debit notes,
        // vouchers carrying sales tax and landed charges.
        var supplierLookup = await _db.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new { s.Id, s.Name, s.RegistrationType, s.NTNCNIC, s.Cnic, s.Province })
            .ToDictionaryAsync(s => s.Id, ct);

        // Bill value is SubTotal less DiscountAmount, paired with the bill's TaxAmount.
        var bills = await _db.PurchaseInvoices.AsNoTracking()
            .Where(b => b.CompanyId == companyId
                        && b.InvoiceDate >= from && b.InvoiceDate < to
                        && b.Status != DocumentStatus.Cancelled && b.Status != DocumentStatus.Draft)
            .OrderBy(b => b.InvoiceDate).ThenBy(b => b.DocumentNumber)
            .Select(b => new { b.Id, b.DocumentNumber, b.SupplierBillNumber, b.InvoiceDate, b.SupplierId, SubTotal = b.SubTotal - b.DiscountAmount, b.TaxAmount })
            .ToListAsync(ct);

        // Declaration value is assessed rupees plus stock duties, and its tax is the input sales
        // tax.
        var gds = await _db.ImportGds.AsNoTracking()
            .Where(g => g.CompanyId == companyId && !g.IsDeleted
                        && g.Status != ImportGdStatus.Cancelled
                        && g.GdDate >= from && g.GdDate < to)
            .OrderBy(g => g.GdDate).ThenBy(g => g.GdNumber)
            .Select(g => new { g.PurchaseInvoiceId, g.GdNumber, g.GdDate, g.SupplierId, Value = g.AssessedRupees + g.StockDuties, g.InputSalesTax })
            .ToListAsync(ct);

        // A bill cleared through a goods declaration is reported under the declaration.
        var gdBills = gds.Where(g => g.PurchaseInvoiceId.HasValue).Select(g => g.PurchaseInvoiceId!.Value).ToHashSet();

        // Bills are excluded only when linked to a declaration dated in this month. A bill whose
        // declaration falls in another month is still listed. TryGetValue leaves p null on a miss,
        // so the supplier columns fall back to "".
        var purchaseRows = bills.Where(bill => !gdBills.Contains(bill.Id)).Select(bill =>
        {
            supplierLookup.TryGetValue(bill.SupplierId, out var p);
            return new PurchaseRegisterRow(
                p?.NTNCNIC ?? "", p?.Cnic ?? "", p?.Name ?? "", BuyerType(p?.RegistrationType, p?.NTNCNIC), p?.Province ?? "",
                "Purchase Invoice", bill.SupplierBillNumber ?? bill.DocumentNumber, bill.DocumentNumber, bill.InvoiceDate,
                bill.SubTotal, bill.TaxAmount);
        }).ToList();

        purchaseRows.AddRange(gds.Select(g =>
        {
            supplierLookup.TryGetValue(g.SupplierId, out var sup);
            // Declaration rows always use "Registered" as the buyer type instead of calling
            // BuyerType.
            return new PurchaseRegisterRow(
                sup?.NTNCNIC ?? "", sup?.Cnic ?? "", sup?.Name ?? "", "Registered", sup?.Province ?? "",
                "Purchase Invoice", g.GdNumber, g.GdNumber, g.GdDate,
                g.Value, g.InputSalesTax);
        }));

        // A left join to the linked purchase invoice supplies Net and Further, both 0 when no bill
        // matches. Goods strips tax, advance tax and round-off from the return total.
        var supplierReturns = await _db.SupplierReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && r.ReturnDate >= from && r.ReturnDate < to
                        && r.Status != DocumentStatus.Cancelled && r.Status != DocumentStatus.Draft)
            .GroupJoin(_db.PurchaseInvoices.AsNoTracking(), r => r.PurchaseInvoiceId, b => (Guid?)b.Id, (r, bj) => new { r, bj })
            .SelectMany(h => h.bj.DefaultIfEmpty(), (h, b) => new
            {
                h.r.DocumentNumber,
                Date = h.r.ReturnDate,
                h.r.SupplierId,
                Goods = h.r.TotalAmount - h.r.TaxAmount - h.r.AdvanceTaxAmount - h.r.RoundOffAmount,
                h.r.TaxAmount,
                Net = b != null ? b.SubTotal - b.DiscountAmount : 0m,
                Further = b != null ? b.FurtherTaxAmount : 0m,
            })
            .ToListAsync(ct);

        // Debit notes — purchase-side adjustments of prior purchases, treated like
        // customer credit notes on the sales side.
        var debitNotes = await _db.SupplierDebitNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted && n.DebitDate >= from && n.DebitDate < to && n.TaxAmount > 0)
            .GroupJoin(_db.PurchaseInvoices.AsNoTracking(), n => n.PurchaseInvoiceId, b => (Guid?)b.Id, (n, bj) => new { n, bj })
            .SelectMany(h => h.bj.DefaultIfEmpty(), (h, b) => new
            {
                h.n.DocumentNumber,
                Date = h.n.DebitDate,
                h.n.SupplierId,
                Goods = h.n.SubTotal,
                h.n.TaxAmount,
                Net = b != null ? b.SubTotal - b.DiscountAmount : 0m,
                Further = b != null ? b.FurtherTaxAmount : 0m,
            })
            .ToListAsync(ct);

        // Supplier returns and debit notes are merged and sorted together by date and document
        // number, then negated. They are appended after bills and declarations, so the purchase
        // register is ordered by group, not by date across all groups.
        purchaseRows.AddRange(supplierReturns.Concat(debitNotes)
            .OrderBy(r => r.Date).ThenBy(r => r.DocumentNumber)
            .Select(r =>
            {
                supplierLookup.TryGetValue(r.SupplierId, out var sup);
                return new PurchaseRegisterRow(
                    sup?.NTNCNIC ?? "", sup?.Cnic ?? "", sup?.Name ?? "", BuyerType(sup?.RegistrationType, sup?.NTNCNIC), sup?.Province ?? "",
                    "Credit Note", r.DocumentNumber, r.DocumentNumber, r.Date,
                    -r.Goods, -r.TaxAmount, -r.Net, -r.Further);
            }));

        // Only payment and journal vouchers with positive sales tax are included, and cancelled
        // ones are skipped.
        var taxedVouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsCancelled && v.SalesTax > 0
                        && v.VoucherDate >= from && v.VoucherDate < to
                        && (v.Kind == VoucherKind.Payment || v.Kind == VoucherKind.Journal))
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .Select(v => new { v.VoucherNumber, v.VoucherDate, v.Reference, v.PayeeName, v.Narration, v.Amount, v.SalesTax })
            .ToListAsync(ct);

        // No supplier record is joined for these rows, so the tax-number columns stay blank. Value
        // is Amount less SalesTax; for example, 1180 and 180 give 1000.
        purchaseRows.AddRange(taxedVouchers.Select(v => new PurchaseRegisterRow(
            "", "", v.PayeeName ?? v.Narration ?? "Bill paid by voucher", "Registered", "",
            "Purchase Invoice", v.Reference ?? v.VoucherNumber, v.VoucherNumber, v.VoucherDate,
            v.Amount - v.SalesTax, v.SalesTax)));

        // Landed charges with embedded sales tax, grouped per supplier bill, so the
        // NTN/CNIC and buyer type columns are populated, not blank.
        var landedCosts = await _db.LandedCosts.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted && l.JournalEntryId != null
                        && l.Date >= from && l.Date < to && l.ChargesJson.Contains("SalesTax"))
            .OrderBy(l => l.Date).ThenBy(l => l.DocumentNumber)
            .ToListAsync(ct);

        // The database filter is only a text match on ChargesJson. The actual selection is
        // InputTax > 0 after LandedCharges.Read parses each document.
        foreach (var landed in landedCosts)
        {
            // Charges are grouped by the (SupplierId, BillNumber) pair, so charges with no
            // supplier still collapse together per bill number.
            var chargeGroups = LandedCharges.Read(landed.ChargesJson)
                .Where(c => c.InputTax > 0)
                .GroupBy(c => (c.SupplierId, c.BillNumber));

            foreach (var charges in chargeGroups)
            {
                // Without a supplier, the name falls back to the first charge's description. The
                // bill date falls back to the landed document's date.
                var sup = charges.Key.SupplierId.HasValue ? supplierLookup.GetValueOrDefault(charges.Key.SupplierId.Value) : null;
                purchaseRows.Add(new PurchaseRegisterRow(
                    sup?.NTNCNIC ?? "", sup?.Cnic ?? "", sup?.Name ?? charges.First().Description,
                    BuyerType(sup?.RegistrationType, sup?.NTNCNIC), sup?.Province ?? "",
                    "Purchase Invoice", charges.Key.BillNumber ?? landed.DocumentNumber, landed.DocumentNumber,
                    charges.First().BillDate ?? landed.Date,
                    charges.Sum(c => c.Amount), charges.Sum(c => c.InputTax)));
            }
        }

        // This filter differs from taxedVouchers: only payment vouchers count, and deleted ones
        // are also excluded.
        var salesTaxWithheld = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsCancelled && !v.IsDeleted
                        && v.Kind == VoucherKind.Payment && v.SalesTaxWithheld > 0
                        && v.VoucherDate >= from && v.VoucherDate < to)
            .SumAsync(v => v.SalesTaxWithheld, ct);

        // The request's year and month are echoed back alongside the two registers and the
        // withheld total.
        return Result.Success(new SalesTaxReturnDto(request.Year, request.Month, rows, purchaseRows, salesTaxWithheld));
    }
}
