using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Orders;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Printing;

/// <summary>
/// Sends a document's PDF to a customer or supplier as an attachment, and logs who sent
/// what, and to whom.
///
/// The PDF comes with the request. The document's Id is still looked up, so that its
/// number and kind come from the database, the caller's permission is checked for that
/// kind, and the audit entry is written against the Id.
/// </summary>
public sealed class EmailDocumentCommandHandler(
    IApplicationDbContext db,
    IEmailSender email,
    IAuditService audit,
    ICurrentUserService currentUser) : IRequestHandler<EmailDocumentCommand, Result>
{
    public async Task<Result> Handle(EmailDocumentCommand request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // There is no "Send" permission; sending mail to a customer is the same authority
        // as working with the document. Which document decides it — a caller allowed to
        // mail invoices may not be allowed to mail purchase orders.
        string number;
        string kind;

        // Lookups run in a fixed order: sales invoices, then purchase invoices, then order
        // documents, and the first match decides the kind and permission. A null number means no
        // row for this Id in the caller's company, so an Id from another company reads as not
        // found.
        var invoiceNumber = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == request.DocumentId && i.CompanyId == companyId)
            .Select(i => i.InvoiceNumber)
            .FirstOrDefaultAsync(ct);
        if (invoiceNumber is not null)
        {
            // Permission is checked before the PDF is decoded, so a refused caller gets the
            // refusal whatever they sent.
            var denied = PermissionGuard.Deny(currentUser, "CanPrintInvoice", "email invoices");
            if (denied is not null) return Result.Failure(denied);
            number = invoiceNumber;
            kind = "SalesInvoice";
        }
        else
        {
            var purchaseNumber = await db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.Id == request.DocumentId && i.CompanyId == companyId)
                .Select(i => i.DocumentNumber)
                .FirstOrDefaultAsync(ct);
            if (purchaseNumber is not null)
            {
                var denied = PermissionGuard.Deny(currentUser, "CanCreatePurchase", "email purchase invoices");
                if (denied is not null) return Result.Failure(denied);
                number = purchaseNumber;
                kind = "PurchaseInvoice";
            }
            else
            {
                var order = await db.OrderDocuments.AsNoTracking()
                    .Where(o => o.Id == request.DocumentId && o.CompanyId == companyId)
                    .Select(o => new { o.Number, o.Kind })
                    .FirstOrDefaultAsync(ct);
                if (order is null)
                    return Result.Failure("That document wasn't found. Open it again and send it from its preview.");

                var sales = OrderDto.IsSales(order.Kind);
                var denied = PermissionGuard.Deny(currentUser, sales ? "CanCreateInvoice" : "CanCreatePurchase",
                    sales ? "email quotations and sales orders" : "email purchase orders");
                if (denied is not null) return Result.Failure(denied);
                number = order.Number;
                // The enum name becomes the kind, so the greeting check further down depends on
                // the member being named PurchaseOrder.
                kind = order.Kind.ToString();
            }
        }

        byte[] bytes;
        try { bytes = Convert.FromBase64String(request.PdfBase64); }
        catch (FormatException) { return Result.Failure("The PDF couldn't be read. Open the preview again and send it from there."); }

        // Anything that is not a PDF must not be attachable.
        if (bytes.Length < 5 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            return Result.Failure("Only the document's PDF can be emailed. Open the preview again and send it from there.");

        // The caller's own business name and number, read here and not taken from the
        // request. The sender appears on every email, so it cannot be left to a name the
        // client typed. Trimmed to one line: this is a header, not a place for markup.
        var company = await db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => new { c.Name, c.TradingName, c.Phone, c.Mobile })
            .FirstOrDefaultAsync(ct);

        // A non-empty trading name wins over the legal name, and "LORNELOR" is used only when no
        // company row is found.
        var from = OneLine(company?.TradingName is { Length: > 0 } t ? t : company?.Name ?? "LORNELOR");

        // The kind label is the client's; 60 characters keeps it to a short label. The
        // number comes from the database, so a message for one document cannot be pinned
        // to another.
        var label = OneLine(request.Kind);
        // An empty label, or one over 60 characters, falls back to "Invoice", for example "Invoice
        // INV-0042".
        var what = $"{(label.Length is > 0 and <= 60 ? label : "Invoice")} {number}".Trim();

        var dear = kind is "PurchaseInvoice" or "PurchaseOrder"
            ? "Dear supplier" : "Dear customer";

        // The client's message replaces the default greeting; the signature with the
        // business name and phone is always added.
        var body = $"{(string.IsNullOrWhiteSpace(request.Message) ? dear + ",\n\nPlease find attached " + what + "." : request.Message.Trim())}\n\nRegards,\n{from}{((company?.Mobile ?? company?.Phone) is { Length: > 0 } phone ? $"\n{phone}" : "")}";

        // A readable file name; anything that would read oddly is cut.
        var stem = new string(OneLine(Path.GetFileNameWithoutExtension(request.FileName ?? ""))
            .Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_').ToArray()).Trim();
        // The extension is always forced to .pdf. For example, "Q 17\r\n.exe" becomes the stem "Q
        // 17" and then "Q 17.pdf".
        var file = (stem.Length is > 0 and <= 100 ? stem : "document") + ".pdf";

        var subject = $"{what} from {from}";

        // A saved subject template exists for sales invoices only. It is read here and
        // not taken from the client.
        if (kind == "SalesInvoice")
        {
            var template = (await CompanyOptions.LoadAsync(db, companyId, ct)).Features.InvoiceEmailSubject;
            if (!string.IsNullOrEmpty(template))
            {
                // The customer name is only queried when a template exists. A missing name renders
                // as empty.
                var customer = await db.SalesInvoices.AsNoTracking()
                    .Where(i => i.Id == request.DocumentId && i.CompanyId == companyId)
                    .Select(i => i.CustomerName)
                    .FirstOrDefaultAsync(ct) ?? "";
                var rendered = EmailDocument.SubjectFrom(template, number, from, customer);
                // An empty rendered subject keeps the default one.
                if (rendered.Length > 0) subject = rendered;
            }
        }

        var sent = await email.SendWithFileAsync(request.To.Trim(), subject, body, file, bytes, ct);
        // A non-null result is the error text, and nothing is audited for a failed send.
        if (sent is not null) return Result.Failure(sent);

        await audit.LogAsync("Documents", kind, request.DocumentId, AuditAction.Exported,
            $"{number} emailed to {request.To.Trim()} by {currentUser.FullName ?? currentUser.Username}", cancellationToken: ct);

        return Result.Success();
    }

    /// <summary>
    /// Joins the lines into one, dropping empty pieces. For example, "A\r\n\tB" becomes "A B", and
    /// null becomes "".
    /// </summary>
    private static string OneLine(string text) =>
        string.Join(' ', (text ?? "").Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
}
