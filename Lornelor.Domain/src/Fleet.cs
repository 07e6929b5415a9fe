using System;

namespace Lornelor.Domain.Entities
{
    // ===========================================================
    //  Fleet / Delivery / Load Sheet foundation (doc/FLEET_AND_DELIVERY.md).
    // ===========================================================

    /// <summary>
    ///   Delivery route master. Invoices and OTC customers are assigned to a
    ///   route so a run sheet can be produced per route and not double-picked.
    /// </summary>
    public sealed class SalesRoute : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public string Code { get; private set; } = string.Empty;
        public string Name { get; private set; } = string.Empty;
        public string? Area { get; private set; }            // area / zone served
        /// <summary>Weekday letters, one per char: "MTWHFSU". Null = any day.</summary>
        public string? VisitDays { get; private set; }
        /// <summary>Optional route → salesman mapping (board assignment default).</summary>
        public Guid? SalesmanId { get; private set; }
        public bool IsActive { get; private set; } = true;

        private SalesRoute() { }
        public SalesRoute(Guid companyId, string? deviceId, string createdBy)
        { CompanyId = companyId; DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy; }

        public void Update(string code, string name, string? area, string? visitDays, Guid? salesmanId, bool isActive, string modifiedBy)
        {
            // Stored upper-case with no surrounding spaces, so " r1 " and "R1" end up as the same
            // code.
            Code = code.Trim().ToUpperInvariant();
            Name = name.Trim();
            Area = Blank(area);
            // The letters are not checked against "MTWHFSU". A whitespace-only value becomes null,
            // which means any day.
            VisitDays = Blank(visitDays);
            SalesmanId = salesmanId;
            IsActive = isActive;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Turns a null, empty or whitespace string into null and trims the rest. It is shared
        /// inside the assembly.
        /// </summary>
        internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// <summary>
    ///   Delivery van / vehicle master. Loaded from its assigned warehouse;
    ///   cost centre is the hook for per-van delivery expense.
    /// </summary>
    public sealed class Vehicle : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public string Number { get; private set; } = string.Empty;     // registration number
        /// <summary>Friendly name — "Van 1", "Hilux", "Flying Orders". Null = the Number stands alone.</summary>
        public string? Name { get; private set; }
        public string? DriverName { get; private set; }
        public string? DriverPhone { get; private set; }
        /// <summary>Warehouse the van is loaded/unloaded against in the load-sheet flow.</summary>
        public Guid? WarehouseId { get; private set; }
        /// <summary>Expense cost centre so a van's run cost can be costed.</summary>
        public Guid? CostCentreId { get; private set; }
        public bool IsActive { get; private set; } = true;

        private Vehicle() { }
        public Vehicle(Guid companyId, string? deviceId, string createdBy)
        { CompanyId = companyId; DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy; }

        public void Update(string number, string? name, string? driverName, string? driverPhone, Guid? warehouseId, Guid? costCentreId, bool isActive, string modifiedBy)
        {
            // Same rule as SalesRoute.Blank: blank input becomes null and anything else is
            // trimmed.
            string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            // Registration numbers are stored upper-case and trimmed, so the same plate typed
            // differently compares equal.
            Number = number.Trim().ToUpperInvariant();
            Name = Clean(name);
            DriverName = Clean(driverName);
            DriverPhone = Clean(driverPhone);
            WarehouseId = warehouseId;
            CostCentreId = costCentreId;
            IsActive = isActive;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }
    }

    /// <summary>
    ///   Load sheet: the manifest a driver takes on a run. Members are stored
    ///   as JSON so the header stays a simple row.
    /// </summary>
    public sealed class LoadSheet : BaseEntity
    {
        public Guid CompanyId { get; private set; }
        public string Number { get; private set; } = string.Empty;
        public DateTime Date { get; private set; }
        public Guid? VehicleId { get; private set; }
        public Guid? RouteId { get; private set; }
        public Guid? SalesmanId { get; private set; }
        public string? DriverName { get; private set; }
        public string? Notes { get; private set; }

        /// <summary>The admin's loaded/physical figures, JSON LoadSheetData.</summary>
        public string InvoicesJson { get; private set; } = "[]";

        /// <summary>Extra sellable stock hauled beyond the invoiced manifest
        /// (doc/FLEET_AND_DELIVERY.md §8.3). JSON LoadedLine.</summary>
        public string ExtraStockJson { get; private set; } = "[]";
        public LoadSheetStatus Status { get; private set; }

        // Generated warehouse transfers (Store → van at load, van → Store at back).
        public string? OutTransferNumber { get; private set; }
        public string? BackTransferNumber { get; private set; }
        public DateTime? ClosedOn { get; private set; }

        private LoadSheet() { }
        public LoadSheet(Guid companyId, string number, DateTime date, string? deviceId, string createdBy)
        {
            // Status is not assigned here, so a new sheet holds LoadSheetStatus's default value.
            // Both JSON columns start as "[]", an empty array, rather than null.
            CompanyId = companyId; Number = number; Date = date.Date;
            DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
        }

        /// <summary>
        /// Replaces both JSON payloads in full and never touches Status, ClosedOn or the transfer
        /// numbers.
        /// </summary>
        public void Update(DateTime date, Guid? vehicleId, Guid? routeId, Guid? salesmanId,
            string? driverName, string? notes, string invoicesJson, string extraStockJson, string modifiedBy)
        {
            Date = date.Date;
            VehicleId = vehicleId; RouteId = routeId; SalesmanId = salesmanId;
            DriverName = string.IsNullOrWhiteSpace(driverName) ? null : driverName.Trim();
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            // The JSON is stored as given, with no parsing or validation at this level.
            InvoicesJson = invoicesJson;
            ExtraStockJson = extraStockJson;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        public void SetInvoices(string invoicesJson, string modifiedBy)
        { InvoicesJson = invoicesJson; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

        public void SetTransfers(string? outNumber, string? backNumber, string modifiedBy)
        {
            // A null argument keeps the stored number, so the out and back transfers can be
            // recorded in separate calls. A number can never be cleared through this method.
            if (outNumber != null) OutTransferNumber = outNumber;
            if (backNumber != null) BackTransferNumber = backNumber;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>
        ///   Close the run: persist the per-invoice delivered/short results and
        ///   stamp the sheet closed.
        /// </summary>
        public void Close(string invoicesJson, DateTime closedOn, string modifiedBy)
        {
            // The final per-invoice results overwrite the loaded figures that are already in
            // InvoicesJson.
            InvoicesJson = invoicesJson;
            Status = LoadSheetStatus.Closed;
            // Kept exactly as passed, time included, unlike Date which is cut to the day.
            ClosedOn = closedOn;
            ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
        }

        /// <summary>Reopens a closed run for late corrections.</summary>
        public void Reopen(string modifiedBy)
        { Status = LoadSheetStatus.Loaded; ClosedOn = null; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }

        /// <summary>Cancels a run.</summary>
        public void Cancel(string modifiedBy)
        { Status = LoadSheetStatus.Cancelled; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
    }
}
