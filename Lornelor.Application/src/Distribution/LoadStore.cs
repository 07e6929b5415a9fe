/*
 * Parses a load sheet's JSON columns into invoice and extra-stock lists, and picks the next unused
 * load-sheet number for a company.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Shared JSON parsing + numbering for load-sheet handlers.</summary>
internal static class LoadStore
{
    /// <summary>
    /// A JSON null literal deserializes to null, so this falls back to an empty list.
    /// </summary>
    public static List<LoadInvoice> Invoices(string json) =>
        JsonSerializer.Deserialize<List<LoadInvoice>>(json) ?? [];

    public static List<LoadExtraStock> Extra(string json) =>
        JsonSerializer.Deserialize<List<LoadExtraStock>>(json) ?? [];

    public static async Task<string> NextNumberAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Counts all the company's sheets with global query filters ignored; with 3 sheets the
        // first guess is LS-00004.
        var next = await db.LoadSheets.IgnoreQueryFilters()
            .CountAsync(l => l.CompanyId == companyId, ct) + 1;
        while (true)
        {
            var number = $"LS-{next:D5}";
            if (!await db.LoadSheets.IgnoreQueryFilters()
                    .AnyAsync(l => l.CompanyId == companyId && l.Number == number, ct))
            {
                return number;
            }
            // The guessed number is taken, so probe the next one until a free number turns up.
            next++;
        }
    }
}
