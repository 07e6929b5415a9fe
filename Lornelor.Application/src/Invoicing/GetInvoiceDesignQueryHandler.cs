/*
 * Builds the invoice design that a company edits and prints with. It first needs a company from
 * the tenant scope. It then loads that company's options for the signers and footer notes of each
 * voucher, and reads every other design value from the settings service one key at a time. A
 * missing or unusable template or colour is replaced by a fixed default, and most free-text values
 * pass through Blank, so an empty stored value reaches the caller as null.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Invoicing;

public sealed class GetInvoiceDesignQueryHandler(
    ISettingsService settings,
    IApplicationDbContext db)
    : IRequestHandler<GetInvoiceDesignQuery, Result<InvoiceDesignDto>>
{
    public async Task<Result<InvoiceDesignDto>> Handle(GetInvoiceDesignQuery request, CancellationToken cancellationToken)
    {
        // Without a company the handler returns before it touches the database or the settings.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<InvoiceDesignDto>();

        var options = await CompanyOptions.LoadAsync(db, companyId, cancellationToken);

        var templateText = await settings.GetAsync("Invoice.Template", null, cancellationToken);
        // The parse ignores letter case, so a stored name matches in any case; a null or
        // unrecognised value gives Classic.
        var template = Enum.TryParse(templateText, true, out InvoiceTemplate parsed)
            ? parsed : InvoiceTemplate.Classic;

        var color = await settings.GetAsync("Invoice.AccentColor", null, cancellationToken);
        // An accent that fails the colour check, including one never saved, becomes the fixed
        // default; a valid one is trimmed.
        var accent = InvoiceDesignDefaults.IsValidColor(color) ? color!.Trim() : "#C2703D";

        var bankName = await settings.GetAsync("Invoice.BankName", null, cancellationToken);
        var accountTitle = await settings.GetAsync("Invoice.AccountTitle", null, cancellationToken);
        var iban = await settings.GetAsync("Invoice.Iban", null, cancellationToken);
        var terms = await settings.GetAsync("Invoice.Terms", null, cancellationToken);
        var hidden = await settings.GetAsync("Invoice.Hidden", null, cancellationToken);
        var accountNumber = await settings.GetAsync("Invoice.AccountNumber", null, cancellationToken);
        var otherPayment = await settings.GetAsync("Invoice.OtherPayment", null, cancellationToken);
        var defaultNote = await settings.GetAsync("Invoice.DefaultNote", null, cancellationToken);

        var signature = await settings.GetAsync("Invoice.Signature", null, cancellationToken);

        // The signers and footer notes, one set per voucher.
        var salesSigners = options.Invoice.Signers;
        // The company options supply these, not the settings, so this handler only reads them.
        var purchaseSigners = options.Purchase.Signers;
        var salesFooter = options.Invoice.FooterNote;
        var purchaseFooter = options.Purchase.FooterNote;

        // The company's own contact lines for the printed header.
        var companyAddress = await settings.GetAsync("Invoice.CompanyAddress", null, cancellationToken);
        var companyPhone = await settings.GetAsync("Invoice.CompanyPhone", null, cancellationToken);
        var companyEmail = await settings.GetAsync("Invoice.CompanyEmail", null, cancellationToken);
        var companyWebsite = await settings.GetAsync("Invoice.CompanyWebsite", null, cancellationToken);

        // Hidden and the four contact lines go out as stored, without Blank, so an empty saved
        // value arrives as an empty string, not null.
        return Result.Success(new InvoiceDesignDto(
            template, accent,
            Blank(bankName), Blank(accountTitle), Blank(iban), Blank(terms), hidden,
            Blank(accountNumber), Blank(otherPayment), Blank(defaultNote), Blank(signature),
            salesSigners, purchaseSigners, salesFooter, purchaseFooter,
            companyAddress, companyPhone, companyEmail, companyWebsite));
    }

    // An empty or whitespace setting is returned as null.
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
