/*
 * Saves the invoice design a user submits, one settings key per field, in the "Invoice" group. It
 * checks permission, then the tenant company, then the accent colour and the signature picture,
 * and writes nothing until all of these pass. Fields that are always saved are trimmed and written
 * as an empty string when null, which the design query reads back as null. Hidden sections, the
 * signature and the company contact lines are written only when sent, so leaving them out keeps
 * what was stored.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Invoicing;

public sealed class UpdateInvoiceDesignCommandHandler(
    ISettingsService settings,
    ICurrentUserService currentUser)
    : IRequestHandler<UpdateInvoiceDesignCommand, Result>
{
    public async Task<Result> Handle(UpdateInvoiceDesignCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before the company, so a user without it fails even when no
        // company is selected.
        if (!currentUser.HasPermission("CanManageCompany"))
            return Result.Failure("You do not have permission to change the invoice design.");

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var design = request.Design;
        if (!InvoiceDesignDefaults.IsValidColor(design.AccentColor))
            return Result.Failure("Choose an accent colour.");

        // The 400,000 cap counts characters of the Signature text, while the picture check reads
        // SignatureBytes. An empty string skips both checks and is then saved, which clears the
        // stored signature.
        if (design.Signature is { Length: > 0 } encoded
            && (encoded.Length > 400_000 || !IsPicture(design.SignatureBytes)))
            return Result.Failure("The signature or stamp must be a PNG or JPEG picture of under 300 KB.");

        // The enum is stored by its name, which the design query parses back ignoring letter case.
        await Save("Invoice.Template", design.Template.ToString());
        await Save("Invoice.AccentColor", design.AccentColor);
        await Save("Invoice.BankName", design.BankName);
        await Save("Invoice.AccountTitle", design.AccountTitle);
        await Save("Invoice.Iban", design.Iban);
        await Save("Invoice.Terms", design.Terms);
        await Save("Invoice.AccountNumber", design.AccountNumber);
        await Save("Invoice.OtherPayment", design.OtherPayment);
        await Save("Invoice.DefaultNote", design.DefaultNote);

        // A null Hidden leaves the stored value as it is; an empty string overwrites it.
        if (design.Hidden is not null) await Save("Invoice.Hidden", design.Hidden);

        if (design.Signature is not null) await Save("Invoice.Signature", design.Signature);

        if (design.CompanyAddress is not null) await Save("Invoice.CompanyAddress", design.CompanyAddress);
        if (design.CompanyPhone is not null) await Save("Invoice.CompanyPhone", design.CompanyPhone);
        if (design.CompanyEmail is not null) await Save("Invoice.CompanyEmail", design.CompanyEmail);
        if (design.CompanyWebsite is not null) await Save("Invoice.CompanyWebsite", design.CompanyWebsite);

        return Result.Success();

        // Trims the value and turns null into an empty string, so a cleared field is stored empty
        // rather than left unchanged.
        async Task Save(string key, string? value) =>
            await settings.SetAsync(key, value?.Trim() ?? string.Empty, "Invoice", cancellationToken);
    }

    // A picture or not: PNG or JPEG by its own magic bytes, not the client's
    // word, so a renamed document cannot pass for a stamp.
    private static bool IsPicture(byte[]? data) => data is { Length: > 4 } &&
        ((data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71) ||
         (data[0] == 255 && data[1] == 216));
}
