/*
 * Posts the active company's sales invoices to FBR one at a time, but only after checking
 * permission, the active company and that FBR integration is switched on. Each distinct id is
 * loaded with its lines and checked for status. It is then turned into FBR lines and JSON by
 * FbrLinesFromInvoice and FbrInvoiceBuilder, and sent through IFbrInvoiceService. A problem with
 * one invoice becomes a message and the loop moves on, and the outcome is saved after every send.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Sales;

// Bulk "Post to FBR" for confirmed sales invoices that haven't been posted yet.
// Invoices whose saved tax no longer matches what FBR would derive are
// reported back rather than posted, so the amounts FBR sees are exactly the
// ones on the paper.
public sealed class PostSalesInvoicesToFbrCommandHandler : IRequestHandler<PostSalesInvoicesToFbrCommand, Result<FbrBatchPostResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IFbrInvoiceService _fbr;
    private readonly ICurrentUserService _currentUser;
    public PostSalesInvoicesToFbrCommandHandler(IApplicationDbContext context, IFbrInvoiceService fbr, ICurrentUserService currentUser)
    { _context = context; _fbr = fbr; _currentUser = currentUser; }

    public async Task<Result<FbrBatchPostResult>> Handle(PostSalesInvoicesToFbrCommand request, CancellationToken ct)
    {
        // A non-null message means the user may not post, so the handler stops before any company
        // lookup.
        var denied = PermissionGuard.Deny(_currentUser, "CanCreateInvoice", "post invoices to FBR");
        if (denied is not null) return Result.Failure<FbrBatchPostResult>(denied);
        var activeCompany = await CompanyContext.GetActiveCompanyAsync(_context, ct);
        if (activeCompany is null) return TenantScope.MissingCompany<FbrBatchPostResult>();
        var companyOptions = await CompanyOptions.LoadAsync(_context, activeCompany.Id, ct);
        if (!companyOptions.Features.FbrIntegration)
            return Result.Failure<FbrBatchPostResult>("FBR digital invoicing is switched off (Company Settings › Features).");

        {
            // The audit identity is the user id as text, falling back to the username.
            var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
            var posted = 0;
            var problems = new List<string>();

            // Distinct keeps an id listed twice from being sent twice in one run.
            foreach (var id in request.InvoiceIds.Distinct())
            {
                // The query is scoped to the active company and excludes deleted rows, so another
                // tenant's id is reported as not found.
                var invoice = await _context.SalesInvoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id && i.CompanyId == activeCompany.Id && !i.IsDeleted, ct);
                if (invoice is null) { problems.Add("An invoice wasn't found."); continue; }
                // Already-posted invoices are skipped quietly: they are neither counted nor
                // reported.
                if (invoice.FbrPostedOn is not null) continue;
                if (invoice.Status != Lornelor.Domain.Enums.DocumentStatus.Confirmed)
                { problems.Add($"{invoice.InvoiceNumber}: only a confirmed invoice can go to FBR (confirm the draft first)."); continue; }

                var customer = await _context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == invoice.CustomerId, ct);
                if (customer is null) { problems.Add($"{invoice.InvoiceNumber}: customer not found."); continue; }

                var productIds = invoice.Lines.Select(l => l.ProductId).Distinct().ToList();
                var products = await _context.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

                var lines = FbrLinesFromInvoice.Build(invoice, products, companyOptions.Invoice.ShowQty2);
                if (lines.IsFailure) { problems.Add($"{invoice.InvoiceNumber}: {lines.Error}"); continue; }

                var taxFromLines = lines.Value.Sum(l => l.SalesTaxApplicable);
                var extraFromLines = lines.Value.Sum(l => l.FurtherTax);
                // A gap of up to 1 in either total is allowed. For example, saved tax 1800.00
                // against 1800.90 passes, while 1800.00 against 1801.50 is reported and not sent.
                if (Math.Abs(taxFromLines - invoice.TaxAmount) > 1m || Math.Abs(extraFromLines - invoice.FurtherTaxAmount) > 1m)
                { problems.Add($"{invoice.InvoiceNumber}: its saved sales tax / further tax ({invoice.TaxAmount:N2} / {invoice.FurtherTaxAmount:N2}) differ from what FBR would get ({taxFromLines:N2} / {extraFromLines:N2}). Open it on the invoice screen."); continue; }

                // The invoice's own scenario wins. Otherwise ForInvoice gets each line's scenario
                // in line-number order, falling back to the product's sale type, or null when the
                // product wasn't loaded.
                var scenario = invoice.FbrScenarioId
                    ?? FbrScenarios.ForInvoice(invoice.Lines.OrderBy(l => l.LineNumber).Select(l => l.FbrScenarioId
                        ?? (products.TryGetValue(l.ProductId, out var pl) ? FbrScenarios.Resolve(pl.SaleType)?.ScenarioId : null)), customer.RegistrationType, customer.NTNCNIC);
                var built = FbrInvoiceBuilder.BuildJson(activeCompany, customer, invoice.InvoiceNumber, invoice.InvoiceDate,
                    new FbrInvoiceOptions(scenario, null, "Sale Invoice"), lines.Value);
                if (built.IsFailure) { problems.Add($"{invoice.InvoiceNumber}: {built.Error}"); continue; }

                var result = await _fbr.PostInvoiceAsync(built.Value, ct);
                if (result.IsFailure)
                {
                    // A refusal is stored on the invoice with FBR's error, or a generic text when
                    // none is given.
                    invoice.MarkFbrPostFailed(result.Error ?? "FBR refused it.", userId);
                    problems.Add($"{invoice.InvoiceNumber}: {result.Error}");
                }
                else
                {
                    invoice.SetFbrData(true, built.Value, userId);
                    // FBR's own invoice number from the response is recorded alongside the sent
                    // JSON.
                    invoice.MarkFbrPosted(userId, result.Value!.InvoiceNumber);
                    posted++;
                }
                // Saving inside the loop keeps each earlier outcome if a later iteration throws.
                await _context.SaveChangesAsync(userId, ct);
            }

            // Success is returned even when nothing was posted; per-invoice failures are in
            // problems.
            return Result.Success(new FbrBatchPostResult(posted, problems));
        }
    }
}
