/*
 * Two immutable records carry load sheet data: a summary row with stored counts and amount, and a
 * full sheet that adds invoice, extra-stock and item-total lists. The summary adds a readable
 * status label, and the full sheet works out its amount from its invoices.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Summary of a load sheet.</summary>
public sealed record LoadSheetSummaryDto(Guid Id, string Number, DateTime Date,
    Guid? VehicleId, string Vehicle, Guid? RouteId, string Route,
    Guid? SalesmanId, string Salesman, string DriverName,
    LoadSheetStatus Status, int Invoices, decimal Amount, int Delivered, int Returned)
{
    /// <summary>
    /// Only Back and Cancelled get their own labels; every other LoadSheetStatus value falls
    /// through to "Out".
    /// </summary>
    public string StatusText => Status switch
    {
        LoadSheetStatus.Back => "Back",
        LoadSheetStatus.Cancelled => "Cancelled",
        _ => "Out"
    };
}

/// <summary>Full load sheet, including invoices, extra stock and the summary rows.</summary>
public sealed record LoadSheetDto(Guid Id, string Number, DateTime Date,
    Guid? VehicleId, string Vehicle, Guid? VehicleWarehouseId,
    Guid? RouteId, string Route, Guid? SalesmanId, string Salesman,
    string DriverName, string Notes, LoadSheetStatus Status,
    IReadOnlyList<LoadInvoice> Invoices,
    IReadOnlyList<LoadExtraStock> ExtraStock,
    IReadOnlyList<LoadItemTotal> Items,
    string OutTransferNumber, string BackTransferNumber, DateTime? ClosedOn)
{
    /// <summary>
    /// Recomputed on each read by summing the invoices' Amount values rather than stored: invoices
    /// of 100 and 25.50 give 125.50, and an empty list gives 0.
    /// </summary>
    public decimal Amount => Invoices.Sum(i => i.Amount);
}
