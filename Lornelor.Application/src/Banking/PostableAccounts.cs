using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Resolves the chart account behind a posting, but only when it is a real,
/// usable account of the expected type. A heading has no journal lines of its
/// own, and an inactive account is out of use, so neither may be credited or
/// debited directly by user input.
/// </summary>
internal static class PostableAccounts
{
    /// <summary>
    /// Exactly one of Account and Error is non-null. The lookup is limited to this company's
    /// active, undeleted accounts, and any miss gives the same generic message.
    /// </summary>
    public static async Task<(ChartOfAccount? Account, string? Error)> ResolveAsync(
        IApplicationDbContext context,
        Guid companyId,
        Guid accountId,
        AccountType expectedType,
        CancellationToken cancellationToken)
    {
        var account = await context.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(
                a => a.Id == accountId && a.CompanyId == companyId && !a.IsDeleted && a.IsActive,
                cancellationToken);

        if (account is null)
        {
            return (null, "Pick a valid account.");
        }

        if (account.IsGroup)
        {
            return (null, $"{account.Code} {account.Name} is a heading. Pick one of the accounts under it.");
        }

        if (account.AccountType != expectedType)
        {
            // The type name is lowercased, so AccountType.Liability reads as "is not a liability
            // account".
            return (null, $"{account.Code} {account.Name} is not a {expectedType.ToString().ToLowerInvariant()} account.");
        }

        return (account, null);
    }
}
