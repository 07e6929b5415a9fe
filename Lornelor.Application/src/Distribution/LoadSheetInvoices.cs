using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Keeps a load sheet in step with the invoices that reference it
/// (SalesInvoice.LoadSheetId). Cancelling an invoice merely parks it: the
/// parent load sheet's embedded copy is removed, which updates its invoice
/// count and totals — the lineage history is untouched.
/// </summary>
internal static class LoadSheetInvoices
{
    /// <summary>
    /// Park a cancelled invoice back (load-less) until an SR re-adds it.
    /// </summary>
    public static async Task CancelledAsync(IApplicationDbContext db, SalesInvoice invoice,
        string userId, CancellationToken ct)
    {
        // Invoices never placed on a sheet need no change.
        if (invoice.LoadSheetId is not { } loadId) return;
        var sheet = await db.LoadSheets.FirstOrDefaultAsync(
            l => l.Id == loadId && l.CompanyId == invoice.CompanyId && !l.IsDeleted, ct);
        if (sheet is null || sheet.Status != LoadSheetStatus.Loading) return; // closed sheets keep history

        // The invoice loses its sheet link and the sheet's JSON drops its row, so both sides
        // agree.
        invoice.SetLoadSheet(null);
        sheet.SetInvoices(
            JsonSerializer.Serialize(LoadStore.Invoices(sheet.InvoicesJson).Where(i => i.InvoiceId != invoice.Id).ToList()),
            userId);
    }

    /// <summary>
    /// After an edit of an invoice parked on an open sheet, re-add it there
    /// (the SR still has it on the truck). Completed sheets stay as loaded.
    /// </summary>
    public static async Task EditedAsync(IApplicationDbContext db, Guid loadId, Guid newInvoiceId,
        string userId, CancellationToken ct)
    {
        var sheet = await db.LoadSheets.FirstOrDefaultAsync(l => l.Id == loadId && !l.IsDeleted, ct);
        var invoice = await db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == newInvoiceId, ct);
        // A missing or deleted sheet, a sheet not in Loading, or a missing invoice leaves
        // everything unchanged.
        if (sheet is null || sheet.Status != LoadSheetStatus.Loading || invoice is null) return;

        invoice.SetLoadSheet(sheet.Id);
        var rows = LoadStore.Invoices(sheet.InvoicesJson);
        // The row is rebuilt from the edited invoice's current values and starts again as Pending.
        rows.Add(new LoadInvoice(invoice.Id, invoice.InvoiceNumber, invoice.InvoiceDate,
            invoice.CustomerId, invoice.CustomerName, invoice.TotalAmount,
            DeliveryStatus.Pending, null, null, false));
        // Sorting by Number puts the re-added invoice back in sequence rather than at the end of
        // the list.
        sheet.SetInvoices(JsonSerializer.Serialize(rows.OrderBy(r => r.Number).ToList()), userId);
    }
}
