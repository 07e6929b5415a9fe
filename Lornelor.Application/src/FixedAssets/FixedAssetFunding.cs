using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>How a fixed asset's cost is funded: cash/bank, a named account, or a supplier on credit.</summary>
internal static class FixedAssetFunding
{
    /// <summary>
    /// AccountCode is the account credited; Supplier is set only for a purchase on credit; Label is
    /// the display name.
    /// </summary>
    public sealed record Side(string AccountCode, Supplier? Supplier, string Label);

    /// <summary>
    /// Resolves the funding credit side. A supplier always wins; otherwise the account code must refer
    /// to an active posting account that is not the asset's own account or a customer/supplier control
    /// account (those are kept by party, so a generic asset entry needs a supplier).
    /// </summary>
    public static async Task<(Side? Side, string? Error)> ResolveAsync(
        IApplicationDbContext context, Guid companyId, string? accountCode,
        Guid? supplierId, string? notAccountCode, CancellationToken ct)
    {
        // A supplier id takes precedence: accountCode and notAccountCode are then ignored, even if
        // filled in.
        if (supplierId is { } id)
        {
            var supplier = await context.Suppliers.FirstOrDefaultAsync(
                s => s.Id == id && s.CompanyId == companyId && !s.IsDeleted, ct);
            // Credit purchases always post to 2101001, the control account that direct selection
            // refuses below.
            return supplier is null ? (null, "Supplier not found.")
                 : (new Side("2101001", supplier, supplier.Name), null);
        }

        // Trimmed so a whitespace-only code counts as missing, and the lookup matches stored
        // codes.
        var code = accountCode?.Trim();
        if (string.IsNullOrEmpty(code))
        {
            return (null, "Choose what it was paid from: cash, bank, another account, or a supplier on credit.");
        }

        // Refused before the lookup, so these control accounts are never returned without a party.
        if (code is "1103001" or "2101001")
        {
            return (null, "Debtors and creditors are kept by customer and supplier: choose the supplier instead.");
        }

        // Only the trimmed code is compared; a null notAccountCode never matches.
        if (code == notAccountCode)
        {
            return (null, "The asset can't be paid from its own account. Choose another account.");
        }

        var account = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && a.Code == code)
            .Select(a => new { a.Code, a.Name, a.IsGroup, a.IsActive })
            .FirstOrDefaultAsync(ct);

        // An inactive account gets the same message as a missing one.
        if (account is null || !account.IsActive)
        {
            return (null, $"Account {code} isn't in the chart of accounts.");
        }

        if (account.IsGroup)
        {
            return (null, $"{account.Code} {account.Name} is a heading. Choose one of the accounts under it.");
        }

        return (new Side(account.Code, null, account.Name), null);
    }
}
