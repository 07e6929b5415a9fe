using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

// The rule by which a posted document's reversal (a cancel, or a credit note)
// is decided with FBR digital invoicing in mind.
//
// Once a sales invoice or a credit note has been reported to FBR, it can't be
// cancelled; it is corrected with a credit note instead. While FBR digital
// invoicing is on, an issued record can't be cancelled either, unless the
// caller says it is unposted.
public static class FbrCancelRule
{
    /// <summary>
    /// Default for instead. Callers reversing other kinds of document can pass their own remedy
    /// text.
    /// </summary>
    public const string ReturnInstead = "Record a credit note (sales return) instead.";

    /// <summary>
    /// Null means cancelling is allowed, otherwise the message to show. The reported checks come
    /// first, so unpostedMayCancel never overrides a record already reported.
    /// </summary>
    public static string? Check(
        Lornelor.Domain.Entities.Company company,
        string what,
        string instead = ReturnInstead,
        string? fbrInvoiceNumber = null,
        bool unpostedMayCancel = false,
        bool fbrPosted = false)
    {
        // A record carrying an FBR invoice number was reported, so FBR holds it.
        if (!string.IsNullOrWhiteSpace(fbrInvoiceNumber))
            return $"{what} was reported to FBR (FBR invoice no. {fbrInvoiceNumber}), so it can't be cancelled. {instead}";

        // The caller already knows the record was reported, without a number to show.
        if (fbrPosted)
            return $"{what} was reported to FBR, so it can't be cancelled. {instead}";

        // Unposted: nothing here reached FBR, so it cancels wherever it stands.
        if (unpostedMayCancel)
            return null;

        // Otherwise, with FBR digital invoicing on, an issued record can't be cancelled.
        if (CompanyOptions.Parse(company.SettingsJson).Features.FbrIntegration)
            return what + " can't be cancelled while FBR digital invoicing is on: FBR doesn't "
                 + "allow an issued sale or credit note to be cancelled. " + instead
                 + " (Cancelling is available when FBR digital invoicing is switched off in Company Settings.)";

        // With FBR digital invoicing off and nothing reported, any record may be cancelled.
        return null;
    }
}
