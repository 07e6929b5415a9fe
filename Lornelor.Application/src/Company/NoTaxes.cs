namespace Lornelor.Application.Features.Company;

using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

/// <summary>
/// A request that may carry a tax, checked against whether the business charges taxes on the
/// document's date. The date is the request's own when it gives one, else today; a request that
/// names a source invoice takes that invoice's date.
/// </summary>
public interface ICarriesTax
{
    /// <summary>True when the request carries any tax (line or invoice level) — what the pipeline checks.</summary>
    bool CarriesTax { get; }

    /// <summary>
    /// The document's own date for the decision. OPTIONAL (defaults to null): today is used then.
    /// </summary>
    DateTime? TaxDate => null;

    /// <summary>
    /// The invoice the document is FROM, for a request with no date of its own: its date is
    /// looked up and used for the decision.
    /// </summary>
    Guid? TaxSourceInvoiceId => null;
}

/// <summary>
/// The text of the refusal — one place, so every save that is turned back uses the same words.
/// </summary>
public static class NoTaxes
{
    /// <summary>
    /// For a business with taxes switched off and no switch date: the sentence pointing at where
    /// to change it.
    /// </summary>
    public const string RefusedMessage =
        "This business is set to charge no taxes (Company Settings › Features › Taxes), so nothing "
        + "can be saved with a tax. Remove the tax and save again.";

    /// <summary>
    /// The refusal for a document dated outside the period in which taxes are charged, worded by
    /// whether taxes are currently on or off.
    /// </summary>
    public static string RefusedOn(DateTime date, FeatureOptions features)
    {
        // Taxes off: they stopped from the switch's date; taxes on: they apply from it.
        return !features.Taxes
            ? $"Taxes stopped from {features.TaxesChangedOn:dd MMM yyyy} (Company Settings › Taxes); a document dated {date:dd MMM yyyy} can't carry a tax. Remove the tax and save again."
            : $"Taxes apply from {features.TaxesChangedOn:dd MMM yyyy} (Company Settings › Taxes); a document dated {date:dd MMM yyyy} can't carry a tax. Remove the tax, or date it from then.";
    }
}

/// <summary>
/// Requests that carry a tax are refused at a business that charges none on the document's date.
/// The switch is read fresh per request, and a refusal returns before the work is done.
/// </summary>
public sealed class NoTaxBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private IApplicationDbContext db;
    private IDateTimeProvider clock;

    /// <summary>Initializes a new instance.</summary>
    public NoTaxBehavior(IApplicationDbContext db, IDateTimeProvider clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <inheritdoc />
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // Only requests that carry a tax are checked; everything else passes.
        if (request is not ICarriesTax carrier || !carrier.CarriesTax
            || !TenantScope.TryGetCompanyId(out Guid companyId))
        {
            // Requests with no company in scope are not checked.
            return await next();
        }

        FeatureOptions features = (await CompanyOptions.LoadAsync(db, companyId, ct)).Features;

        // A business that charges taxes and has never switched them — the common case stops here.
        if (features.Taxes && features.TaxesChangedOn is null)
        {
            return await next();
        }

        // The document's date (today when the request carries none), replaced by its source
        // invoice's date when there is one.
        DateTime date = (carrier.TaxDate ?? clock.LocalNow).Date;
        // The source invoice's date replaces even a date the request gives itself. Sales invoices
        // are searched first, then purchase invoices. If neither holds the id, the request's own
        // date, or today, stands.
        if (carrier.TaxSourceInvoiceId is Guid source)
        {
            // The cast to a nullable date makes a missing row yield null, so the ?? chain can move
            // on instead of stopping at a default date.
            date = await this.db.SalesInvoices.AsNoTracking()
                       .Where(i => i.Id == source).Select(i => (DateTime?)i.InvoiceDate).FirstOrDefaultAsync(ct)
                   ?? await this.db.PurchaseInvoices.AsNoTracking()
                       .Where(i => i.Id == source).Select(i => (DateTime?)i.InvoiceDate).FirstOrDefaultAsync(ct)
                   ?? date;
        }

        if (features.ChargesTaxesOn(date))
        {
            return await next();
        }

        // No switch date: the plain refusal; otherwise the one naming the switch's date.
        string message = features.TaxesChangedOn is null
            ? NoTaxes.RefusedMessage
            : NoTaxes.RefusedOn(date, features);

        // When the returned object is not this request's response type, the request goes on to the
        // handler unrefused.
        object? refusal = ShopPlanBehavior<TRequest, TResponse>.Failure(message);
        return refusal is TResponse failed
            ? failed
            : await next();
    }
}
