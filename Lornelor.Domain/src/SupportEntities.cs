/*
 * Domain entities for services, company roles, sign-in sessions and stock documents, each owning
 * its state through private setters and changing it only through its own constructor and methods.
 * Parent documents hold their child lines or components in private lists that are exposed
 * read-only and filled through AddLine or ReplaceComponents. Most mutators also stamp ModifiedBy
 * and ModifiedOn, which are inherited from BaseEntity. Several types keep structured detail as
 * JSON strings that they store as given, so callers build and read that JSON. Validation is local:
 * some constructors reject blank or empty input, while others store what they are passed.
 */
namespace Lornelor.Domain.Entities;
using System.Text.Json;
using Lornelor.Domain.Enums;

/// <summary>
/// A sellable service with a sale price. Once it has components it counts as composite, and its
/// price follows the children's stored unit prices instead of being set directly. The name must not
/// be blank and is stored trimmed; a new service starts active, priced at zero, with no components.
/// </summary>
public sealed class Service : BaseEntity
{
    /// <summary>
    /// Backing list for Components. Only ReplaceComponents changes it, and its count decides
    /// IsComposite and whether the price setters apply.
    /// </summary>
    private readonly List<ServiceComponent> _components = [];

    private Service() { }

    public Service(Guid companyId, string name, string deviceId, string createdBy)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Service name is required.", nameof(name));
        CompanyId = companyId;
        Name = name.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
        IsActive = true;
    }

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public decimal SalePrice { get; private set; }
    public bool IsActive { get; private set; } = true;
    public bool IsComposite => _components.Count > 0;
    /// <summary>
    /// Returns a read-only wrapper over the live list, so it reflects later ReplaceComponents calls
    /// but cannot be edited through it.
    /// </summary>
    public IReadOnlyCollection<ServiceComponent> Components => _components.AsReadOnly();

    /// <summary>
    /// A null argument means leave that field unchanged, so a caller can patch single fields. A
    /// blank name throws, while a blank description clears it to null. A sale price is silently
    /// ignored on a composite service and is clamped at zero otherwise, so -5 stores 0.
    /// </summary>
    public void UpdateDetails(string? name, string? description, decimal? salePrice, bool? isActive, string? modifiedBy)
    {
        if (name is not null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Service name cannot be empty.", nameof(name));
            Name = name.Trim();
        }

        if (description is not null)
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        if (salePrice.HasValue && _components.Count == 0)
            SalePrice = Math.Max(0m, salePrice.Value);

        if (isActive.HasValue)
            IsActive = isActive.Value;

        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void ReplaceComponents(IEnumerable<ServiceComponent> components, string? modifiedBy)
    {
        // Replaces rather than merges: the old list is cleared first. Each component's own
        // UnitPrice is summed, so children at 12.50 and 7.50 give 20.00. An empty set keeps the
        // current price and turns the service back into a leaf, so SetLeafSalePrice and
        // UpdateDetails can price it again.
        _components.Clear();
        foreach (var component in components) _components.Add(component);

        // With child services the sale price is the sum of their prices.
        SalePrice = _components.Count == 0 ? SalePrice : _components.Sum(c => c.UnitPrice);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Direct price setter for leaf services only. A composite service throws here instead of
    /// ignoring the value as UpdateDetails does, and negative input is stored as zero.
    /// </summary>
    public void SetLeafSalePrice(decimal salePrice, string? modifiedBy)
    {
        if (_components.Count > 0) throw new InvalidOperationException("Composite service price is derived from child services.");
        SalePrice = Math.Max(0m, salePrice);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

/// <summary>
/// One child entry of a composite service, holding the child's name and unit price as they were
/// passed in; the parent's price sums these stored values. Both ids must be non-empty and must
/// differ, the name must not be blank, and a negative price is stored as zero.
/// </summary>
public sealed class ServiceComponent : BaseEntity
{
    private ServiceComponent() { }

    public ServiceComponent(
        Guid parentServiceId,
        Guid childServiceId,
        string childServiceName,
        decimal unitPrice,
        string deviceId,
        string createdBy)
    {
        if (parentServiceId == Guid.Empty) throw new ArgumentException("Parent service is required.", nameof(parentServiceId));
        if (childServiceId == Guid.Empty) throw new ArgumentException("Child service is required.", nameof(childServiceId));
        if (parentServiceId == childServiceId) throw new ArgumentException("A service cannot include itself as a child.");
        if (string.IsNullOrWhiteSpace(childServiceName)) throw new ArgumentException("Child service name is required.", nameof(childServiceName));

        ParentServiceId = parentServiceId;
        ChildServiceId = childServiceId;
        ChildServiceName = childServiceName.Trim();
        UnitPrice = Math.Max(0m, unitPrice);
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid ParentServiceId { get; private set; }
    public Guid ChildServiceId { get; private set; }
    public string ChildServiceName { get; private set; } = string.Empty;
    public decimal UnitPrice { get; private set; }
}

/// <summary>
/// A role of one company, with its menus and actions kept as JSON arrays of strings and its limits
/// as free JSON text. The constructor requires a non-empty company id, then runs Update, so name,
/// menus and actions pass the same checks as later edits and ModifiedBy starts equal to createdBy.
/// </summary>
public sealed class ShopRole : BaseEntity
{
    private ShopRole() { }

    public ShopRole(Guid companyId, string name, IEnumerable<string> menus, IEnumerable<string> actions, string createdBy)
    {
        if (companyId == Guid.Empty) throw new ArgumentException("Company is required.", nameof(companyId));
        CompanyId = companyId;
        CreatedBy = createdBy;
        Update(name, menus, actions, createdBy);
    }

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string MenusJson { get; private set; } = "[]";
    public string ActionsJson { get; private set; } = "[]";
    /// <summary>
    /// Not parsed or checked anywhere here. SetLimits stores any non-blank text it gets, and blank
    /// input becomes "{}".
    /// </summary>
    public string LimitsJson { get; private set; } = "{}";
    public bool IsActive { get; private set; } = true;

    public void SetActive(bool active, string? modifiedBy)
    {
        IsActive = active;
        ModifiedBy = modifiedBy;
        ModifiedOn = DateTime.UtcNow;
    }

    // Brings a deleted role back; it returns inactive.
    public void Restore(string? modifiedBy)
    {
        IsDeleted = false;
        // Reactivating a restored role takes a separate SetActive(true) call.
        IsActive = false;
        ModifiedBy = modifiedBy;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Stays null until JoinClient; nothing here clears it once it is set.
    /// </summary>
    public Guid? ClientId { get; private set; }

    public void JoinClient(Guid clientId, string? modifiedBy)
    {
        ClientId = clientId;
        ModifiedBy = modifiedBy;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Both lists deserialize the JSON on every read and return a new list each time, so callers
    /// should hold the result rather than re-read it in a loop.
    /// </summary>
    public IReadOnlyList<string> Menus => Read(MenusJson);
    public IReadOnlyList<string> Actions => Read(ActionsJson);

    /// <summary>
    /// Changes only the name; menus and actions stay as they are, unlike Update, which rewrites all
    /// three.
    /// </summary>
    public void Rename(string name, string? modifiedBy)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Role name cannot be empty.", nameof(name));
        Name = name.Trim();
        ModifiedBy = modifiedBy;
        ModifiedOn = DateTime.UtcNow;
    }

    public void SetLimits(string? limitsJson, string? modifiedBy)
    {
        LimitsJson = string.IsNullOrWhiteSpace(limitsJson) ? "{}" : limitsJson;
        ModifiedBy = modifiedBy;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// The name check runs first, so a blank name throws before anything changes. Null and blank
    /// entries are dropped and duplicates are removed by exact, case-sensitive match, without
    /// trimming: ["sales", "", "sales", "Sales"] keeps "sales" and "Sales".
    /// </summary>
    public void Update(string name, IEnumerable<string> menus, IEnumerable<string> actions, string? modifiedBy)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Role name cannot be empty.", nameof(name));
        Name = name.Trim();
        MenusJson = JsonSerializer.Serialize(menus.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToList());
        ActionsJson = JsonSerializer.Serialize(actions.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList());
        ModifiedBy = modifiedBy;
        ModifiedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Turns malformed JSON and a JSON null into an empty list, so a bad column reads as no menus
    /// or actions instead of throwing. Only JsonException is caught.
    /// </summary>
    private static IReadOnlyList<string> Read(string json)
    {
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}

// One sign-in of a user on a device: start, last contact and end.
public sealed class SignInSession : BaseEntity
{
    private SignInSession() { }

    /// <summary>
    /// Start and last-seen times share the given time, and EndedUtc stays null, so the session is
    /// open. RefreshId is null until the first Rotate, and until then AcceptsRefresh rejects every
    /// id.
    /// </summary>
    public SignInSession(Guid companyId, Guid userId, string deviceId, string? licenseKey, DateTime nowUtc)
    {
        CompanyId = companyId;
        UserId = userId;
        DeviceId = deviceId;
        LicenseKey = licenseKey;
        StartedUtc = nowUtc;
        LastSeenUtc = nowUtc;
    }

    public Guid CompanyId { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>
    /// May be null; MoveTo replaces it together with CompanyId.
    /// </summary>
    public string? LicenseKey { get; private set; }

    public DateTime StartedUtc { get; private set; }
    public DateTime LastSeenUtc { get; private set; }
    public DateTime? EndedUtc { get; private set; }

    // A friendlier name for the device, cut to 100 characters.
    public string? DeviceName { get; private set; }

    /// <summary>
    /// Blank input keeps the current name rather than clearing it. A name of 120 characters after
    /// trimming is stored as its first 100.
    /// </summary>
    public void NameDevice(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return;
        DeviceName = deviceName.Trim().Length > 100
            ? deviceName.Trim()[..100]
            : deviceName.Trim();
    }

    // The current refresh id and, after a rotation, the one before it.
    public string? RefreshId { get; private set; }
    public string? PreviousRefreshId { get; private set; }

    // An open session accepts its current or its previous refresh id.
    public bool AcceptsRefresh(string? refreshId) =>
        EndedUtc is null && !string.IsNullOrEmpty(refreshId)
            && (refreshId == RefreshId || refreshId == PreviousRefreshId);

    /// <summary>
    /// With freshSignIn false, the outgoing id stays valid as the previous one. Starting from "a",
    /// Rotate("b", false) accepts "a" and "b", and a following Rotate("c", false) accepts only "b"
    /// and "c". With freshSignIn true the old id is dropped and only the new one works.
    /// </summary>
    public void Rotate(string? refreshId, bool freshSignIn)
    {
        PreviousRefreshId = freshSignIn ? null : RefreshId;
        RefreshId = refreshId;
    }

    /// <summary>
    /// Reopens the session by clearing EndedUtc and moving LastSeenUtc. StartedUtc and both refresh
    /// ids are kept, so the ids that were valid before End work again.
    /// </summary>
    public void Resume(DateTime nowUtc)
    {
        LastSeenUtc = nowUtc;
        EndedUtc = null;
    }

    /// <summary>
    /// Points the session at another company and license; user, device and refresh ids are
    /// unchanged.
    /// </summary>
    public void MoveTo(Guid companyId, string? licenseKey)
    {
        CompanyId = companyId;
        LicenseKey = licenseKey;
    }

    /// <summary>
    /// From here on, AcceptsRefresh returns false for every id until Resume is called.
    /// </summary>
    public void End(DateTime nowUtc) => EndedUtc = nowUtc;
}

/// <summary>
/// A stock adjustment of one warehouse, created already in Confirmed status, with only the day part
/// of its date kept. Lines are added one at a time through AddLine.
/// </summary>
public sealed class StockAdjustment : BaseEntity
{
    private readonly List<StockAdjustmentLine> _lines = [];

    private StockAdjustment() { }

    public StockAdjustment(
        Guid companyId,
        string documentNumber,
        Guid warehouseId,
        DateTime adjustmentDate,
        string? reason,
        string deviceId,
        string createdBy)
    {
        CompanyId = companyId;
        DocumentNumber = documentNumber;
        WarehouseId = warehouseId;
        AdjustmentDate = adjustmentDate.Date;
        Reason = reason;
        Status = DocumentStatus.Confirmed;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string DocumentNumber { get; private set; } = string.Empty;
    public Guid WarehouseId { get; private set; }
    public DateTime AdjustmentDate { get; private set; }
    public string? Reason { get; private set; }
    public DocumentStatus Status { get; private set; }
    public IReadOnlyCollection<StockAdjustmentLine> Lines => _lines.AsReadOnly();

    /// <summary>
    /// Appends the line as given; the line's StockAdjustmentId and LineNumber come from the caller.
    /// </summary>
    public void AddLine(StockAdjustmentLine line) => _lines.Add(line);
}

/// <summary>
/// One product line of an adjustment. QuantityDelta and UnitCost are stored as passed, with no sign
/// or range check.
/// </summary>
public sealed class StockAdjustmentLine : BaseEntity
{
    private StockAdjustmentLine() { }

    public StockAdjustmentLine(
        Guid stockAdjustmentId,
        int lineNumber,
        Guid productId,
        decimal quantityDelta,
        decimal unitCost,
        string deviceId,
        string createdBy)
    {
        StockAdjustmentId = stockAdjustmentId;
        LineNumber = lineNumber;
        ProductId = productId;
        QuantityDelta = quantityDelta;
        UnitCost = unitCost;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid StockAdjustmentId { get; private set; }
    public int LineNumber { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal QuantityDelta { get; private set; }
    public decimal UnitCost { get; private set; }
}

// One FIFO cost layer: the goods of one incoming line that are still in stock
// at a warehouse. Quantity decreases with every issue; the unit cost moves
// with landed-cost allocations.
public sealed class StockCostLayer : BaseEntity
{
    private StockCostLayer() { }

    /// <summary>
    /// Sequence, quantity and cost are stored as passed. The constructor does not number layers, so
    /// the caller picks a Sequence that places this layer after the existing ones for the same
    /// product and warehouse.
    /// </summary>
    public StockCostLayer(Guid companyId, Guid productId, Guid warehouseId,
        long sequence, decimal quantity, decimal unitCost,
        string deviceId, string createdBy)
    {
        CompanyId = companyId;
        ProductId = productId;
        WarehouseId = warehouseId;
        Sequence = sequence;
        Quantity = quantity;
        UnitCost = unitCost;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }

    // Arrival order: layers of one product and warehouse are issued oldest
    // first (FIFO).
    public long Sequence { get; private set; }

    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }

    // A landed-cost charge raises the unit cost of the goods still in stock;
    // it never drops below zero.
    public void AddCost(decimal perUnit, string? modifiedBy)
    {
        // For example, a UnitCost of 5.00 with perUnit -7.00 stores 0, not -2.00. Like Take, it
        // sets SyncStatus to Pending.
        UnitCost = Math.Max(0m, UnitCost + perUnit);
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = SyncStatus.Pending;
    }

    // Takes up to the given quantity off the layer; returns what was taken.
    public decimal Take(decimal wanted, string? modifiedBy)
    {
        // Never takes more than the layer holds. With Quantity 8 and wanted 10, it takes 8, leaves
        // 0 and returns 8, so the caller moves to the next layer by Sequence for the other 2. An
        // emptied layer stays in place with zero quantity.
        var taken = Math.Min(wanted, Quantity);
        Quantity -= taken;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        SyncStatus = SyncStatus.Pending;
        return taken;
    }
}

/// <summary>
/// One stock movement of a product at a warehouse, linked to the document that caused it by type,
/// id and number. Quantity, UnitCost and BalanceAfter are stored as given, so the running balance
/// is worked out by the caller. Once it is built, only the date can change.
/// </summary>
public sealed class StockLedgerEntry : BaseEntity
{
    private StockLedgerEntry() { }

    public StockLedgerEntry(
        Guid companyId,
        Guid productId,
        Guid warehouseId,
        StockTransactionType transactionType,
        decimal quantity,
        decimal unitCost,
        decimal balanceAfter,
        DateTime transactionDate,
        DocumentReferenceType referenceType,
        Guid? referenceId,
        string? referenceNumber,
        string? notes,
        string deviceId,
        string createdBy)
    {
        CompanyId = companyId;
        ProductId = productId;
        WarehouseId = warehouseId;
        TransactionType = transactionType;
        Quantity = quantity;
        UnitCost = unitCost;
        BalanceAfter = balanceAfter;
        TransactionDate = transactionDate.Date;
        ReferenceType = referenceType;
        ReferenceId = referenceId;
        ReferenceNumber = referenceNumber;
        Notes = notes;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public StockTransactionType TransactionType { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal BalanceAfter { get; private set; }
    public DateTime TransactionDate { get; private set; }
    public DocumentReferenceType ReferenceType { get; private set; }
    public Guid? ReferenceId { get; private set; }
    public string? ReferenceNumber { get; private set; }
    public string? Notes { get; private set; }

    // The entry carries the document's own date.
    public void SetTransactionDate(DateTime date) => TransactionDate = date.Date;
}

// One lot or expiry of a product at a warehouse.
public sealed class StockBatch : BaseEntity
{
    private StockBatch() { }

    /// <summary>
    /// A null batch number becomes an empty string and other batch numbers are trimmed; the expiry
    /// keeps only the day. Quantity starts at zero, and only Move changes it.
    /// </summary>
    public StockBatch(Guid companyId, Guid productId, Guid warehouseId,
        string? batchNo, DateTime? expiryDate, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        ProductId = productId;
        WarehouseId = warehouseId;
        BatchNo = batchNo?.Trim() ?? string.Empty;
        ExpiryDate = expiryDate?.Date;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public string BatchNo { get; private set; } = string.Empty;
    public DateTime? ExpiryDate { get; private set; }
    public decimal Quantity { get; private set; }

    /// <summary>
    /// Adds a signed amount to the balance: starting at 0, Move(5) then Move(-3) leaves 2. No floor
    /// at zero is applied here.
    /// </summary>
    public void Move(decimal quantity, string? modifiedBy)
    {
        Quantity += quantity;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Null clears the expiry; any other value keeps only its day.
    /// </summary>
    public void SetExpiry(DateTime? expiryDate, string? modifiedBy)
    {
        ExpiryDate = expiryDate?.Date;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

// Ties a batch move to a stock ledger entry.
public sealed class StockBatchMovement : BaseEntity
{
    private StockBatchMovement() { }

    /// <summary>
    /// ReferenceType is a plain int here, not the DocumentReferenceType used by StockLedgerEntry.
    /// Date is stored with its time rather than cut to the day, and all values are stored as given.
    /// </summary>
    public StockBatchMovement(Guid companyId, Guid batchId, Guid productId,
        Guid warehouseId, Guid stockLedgerEntryId, decimal quantity,
        int referenceType, Guid? referenceId, string? referenceNumber,
        DateTime date, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        BatchId = batchId;
        ProductId = productId;
        WarehouseId = warehouseId;
        StockLedgerEntryId = stockLedgerEntryId;
        Quantity = quantity;
        ReferenceType = referenceType;
        ReferenceId = referenceId;
        ReferenceNumber = referenceNumber;
        Date = date;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid BatchId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public Guid StockLedgerEntryId { get; private set; }
    public decimal Quantity { get; private set; }
    public int ReferenceType { get; private set; }
    public Guid? ReferenceId { get; private set; }
    public string? ReferenceNumber { get; private set; }
    public DateTime Date { get; private set; }
}

/// <summary>
/// A serial number of a product. It records the document that brought it in
/// and, once it leaves stock, the document that took it out.
/// </summary>
public sealed class SerialNumber : BaseEntity
{
    private SerialNumber() { }

    public SerialNumber(Guid companyId, Guid productId, string serial,
        Guid warehouseId, int inReferenceType, Guid? inReferenceId,
        string? inReferenceNumber, DateTime inDate, string deviceId,
        string createdBy)
    {
        CompanyId = companyId;
        ProductId = productId;
        // The serial is trimmed but not otherwise checked, and a null serial throws at Trim. A new
        // serial always starts InStock at the given warehouse.
        Serial = serial.Trim();
        WarehouseId = warehouseId;
        Status = SerialStatus.InStock;
        InReferenceType = inReferenceType;
        InReferenceId = inReferenceId;
        InReferenceNumber = inReferenceNumber;
        InDate = inDate;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid ProductId { get; private set; }
    public string Serial { get; private set; } = string.Empty;
    public Guid WarehouseId { get; private set; }
    public SerialStatus Status { get; private set; }

    public int InReferenceType { get; private set; }
    public Guid? InReferenceId { get; private set; }
    public string? InReferenceNumber { get; private set; }
    public DateTime InDate { get; private set; }

    public int? OutReferenceType { get; private set; }
    public Guid? OutReferenceId { get; private set; }
    public string? OutReferenceNumber { get; private set; }
    public DateTime? OutDate { get; private set; }

    /// <summary>
    /// Records the outgoing document and leaves the incoming document fields untouched. It does not
    /// read the current status, so a second call overwrites the first out record.
    /// </summary>
    public void GoOut(int referenceType, Guid? referenceId,
        string? referenceNumber, DateTime date, string? modifiedBy)
    {
        Status = SerialStatus.Out;
        OutReferenceType = referenceType;
        OutReferenceId = referenceId;
        OutReferenceNumber = referenceNumber;
        OutDate = date;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Returns the serial to stock, possibly at another warehouse, and clears all four out fields,
    /// so only the latest exit is kept while the in-document stays the original one.
    /// </summary>
    public void ComeBack(Guid warehouseId, string? modifiedBy)
    {
        Status = SerialStatus.InStock;
        WarehouseId = warehouseId;
        OutReferenceType = null;
        OutReferenceId = null;
        OutReferenceNumber = null;
        OutDate = null;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

// A stock count of a warehouse. Posting it records the shortage and surplus
// values and the journal entry.
public sealed class StockCount : BaseEntity
{
    private StockCount() { }

    /// <summary>
    /// A new count starts as Draft; blank notes become null and other notes are trimmed. The lines
    /// are a JSON string that the caller builds.
    /// </summary>
    public StockCount(Guid companyId, string documentNumber, Guid warehouseId,
        DateTime countDate, string? notes, string linesJson,
        string deviceId, string createdBy)
    {
        CompanyId = companyId;
        DocumentNumber = documentNumber;
        WarehouseId = warehouseId;
        CountDate = countDate.Date;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        LinesJson = linesJson;
        Status = StockCountStatus.Draft;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string DocumentNumber { get; private set; } = string.Empty;
    public Guid WarehouseId { get; private set; }
    public DateTime CountDate { get; private set; }
    public string? Notes { get; private set; }
    public string LinesJson { get; private set; } = "[]";
    public StockCountStatus Status { get; private set; }
    public decimal ShortageValue { get; private set; }
    public decimal SurplusValue { get; private set; }
    public Guid? JournalEntryId { get; private set; }

    /// <summary>
    /// Rewrites date, notes and lines without looking at Status, so keeping posted or cancelled
    /// counts unchanged is left to the caller.
    /// </summary>
    public void Save(DateTime countDate, string? notes, string linesJson, string? modifiedBy)
    {
        CountDate = countDate.Date;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        LinesJson = linesJson;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Replaces the lines with the caller's version at posting time, stores the shortage and
    /// surplus values and the journal entry id, which may be null, and sets Posted. The values are
    /// stored as given, not computed from the lines.
    /// </summary>
    public void MarkPosted(string linesJson, decimal shortage, decimal surplus, Guid? journalEntryId, string? modifiedBy)
    {
        LinesJson = linesJson;
        ShortageValue = shortage;
        SurplusValue = surplus;
        JournalEntryId = journalEntryId;
        Status = StockCountStatus.Posted;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Changes only the status; lines, values and journal id stay as they are.
    /// </summary>
    public void MarkCancelled(string? modifiedBy)
    {
        Status = StockCountStatus.Cancelled;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

// A charge (customs, freight, insurance) spread over the goods of purchases
// received without it. Its allocation holds the per-product share of the
// charge.
public sealed class LandedCost : BaseEntity
{
    private LandedCost() { }

    /// <summary>
    /// The date keeps only the day, and blank notes become null. The three JSON strings and Total
    /// are stored as passed; Total is not worked out from ChargesJson here, so the caller keeps the
    /// two consistent.
    /// </summary>
    public LandedCost(Guid companyId, string documentNumber,
        DateTime date, string? notes, string purchasesJson, string chargesJson,
        string allocationJson, decimal total, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        DocumentNumber = documentNumber;
        Date = date.Date;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        PurchasesJson = purchasesJson;
        ChargesJson = chargesJson;
        AllocationJson = allocationJson;
        Total = total;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string DocumentNumber { get; private set; } = string.Empty;
    public DateTime Date { get; private set; }
    public string? Notes { get; private set; }
    // Purchase document ids the charge was spread over.
    public string PurchasesJson { get; private set; } = "[]";
    // The charges: reason and amount.
    public string ChargesJson { get; private set; } = "[]";
    // Per product: share of the charge and the quantity it was based on.
    public string AllocationJson { get; private set; } = "[]";
    public decimal Total { get; private set; }
    public Guid? JournalEntryId { get; private set; }

    /// <summary>
    /// JournalEntryId stays null until this is called, and a later call replaces it.
    /// </summary>
    public void SetJournalEntry(Guid journalEntryId, string? modifiedBy)
    {
        JournalEntryId = journalEntryId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

// Transfer document above the stock ledger: moves stock from one warehouse
// to another.
public sealed class StockTransfer : BaseEntity
{
    private readonly List<StockTransferLine> _lines = [];

    private StockTransfer() { }

    /// <summary>
    /// Created in Confirmed status with only the day part of its date kept. Notes are stored as
    /// given, without the trimming or blank-to-null rule that StockCount applies.
    /// </summary>
    public StockTransfer(
        Guid companyId,
        string documentNumber,
        Guid fromWarehouseId,
        Guid toWarehouseId,
        DateTime transferDate,
        string? notes,
        string deviceId,
        string createdBy)
    {
        CompanyId = companyId;
        DocumentNumber = documentNumber;
        FromWarehouseId = fromWarehouseId;
        ToWarehouseId = toWarehouseId;
        TransferDate = transferDate.Date;
        Notes = notes;
        Status = DocumentStatus.Confirmed;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string DocumentNumber { get; private set; } = string.Empty;
    public Guid FromWarehouseId { get; private set; }
    public Guid ToWarehouseId { get; private set; }
    public DateTime TransferDate { get; private set; }
    public string? Notes { get; private set; }
    public DocumentStatus Status { get; private set; }
    public IReadOnlyCollection<StockTransferLine> Lines => _lines.AsReadOnly();

    /// <summary>
    /// Appends the line as given; the line's StockTransferId and LineNumber come from the caller.
    /// </summary>
    public void AddLine(StockTransferLine line) => _lines.Add(line);
}

/// <summary>
/// One product line of a transfer. The quantity is stored as passed, with no sign or range check.
/// </summary>
public sealed class StockTransferLine : BaseEntity
{
    private StockTransferLine() { }

    public StockTransferLine(Guid stockTransferId, int lineNumber, Guid productId, decimal quantity, string deviceId, string createdBy)
    {
        StockTransferId = stockTransferId;
        LineNumber = lineNumber;
        ProductId = productId;
        Quantity = quantity;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid StockTransferId { get; private set; }
    public int LineNumber { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal Quantity { get; private set; }
}
