/*
 * Models three kinds of record: recipes that say how a batch of a product is made, production
 * orders, and order documents with their priced lines. A production order moves from Draft through
 * issued materials to completion or cancellation. It carries its own materials, labour and
 * overhead, which are set at creation, revised by Edit and overwritten by MarkIssued and
 * MarkCompleted. An order document stays open until it is converted or cancelled, and every change
 * except SetSource goes through EnsureOpen and then Touch, which marks it for sync. Document
 * totals are recomputed from the lines, whose amounts are fixed when each line is built.
 */
using System.Collections.Generic;
using System.Linq;
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

// ── Recipe ───────────────────────────────────────────────────────────────
public sealed class Recipe : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string ComponentsJson { get; private set; } = "[]";
    public bool IsActive { get; private set; } = true;

    private Recipe() { }

    public Recipe(Guid companyId, string name, Guid productId,
        decimal outputQuantity, string componentsJson,
        decimal labourCost, decimal overheadCost, string? notes, string deviceId, string createdBy)
    {
        // Creation delegates to Update, so a new recipe faces the same name and batch-size checks
        // and starts active.
        CompanyId = companyId; DeviceId = deviceId; CreatedBy = createdBy;
        Update(name, productId, outputQuantity, componentsJson, labourCost, overheadCost,
            notes, true, createdBy);
    }

    public Guid CompanyId { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal OutputQuantity { get; private set; }
    public decimal LabourCost { get; private set; }
    public decimal OverheadCost { get; private set; }
    public string? Notes { get; private set; }

    public void Update(string name, Guid productId, decimal outputQuantity,
        string componentsJson, decimal labourCost, decimal overheadCost, string? notes, bool isActive,
        string modifiedBy)
    {
        // Both checks run before any field is written, so a rejected update leaves the recipe as
        // it was.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Give the recipe a name.", nameof(name));
        if (outputQuantity <= 0)
            throw new ArgumentException("Enter how much a batch makes.", nameof(outputQuantity));

        Name = name.Trim();
        ProductId = productId;
        OutputQuantity = outputQuantity;
        // Component JSON is stored unparsed; its quantities are not checked against
        // OutputQuantity.
        ComponentsJson = componentsJson;
        // Negative costs are clamped rather than rejected: a labour cost of -5 is stored as 0,
        // while 12.5 is kept.
        LabourCost = Math.Max(0, labourCost);
        OverheadCost = Math.Max(0, overheadCost);
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        IsActive = isActive;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}

// ── Production order ─────────────────────────────────────────────────────
public sealed class ProductionOrder : BaseEntity
{
    public string DocumentNumber { get; private set; } = string.Empty;
    public string ProductName { get; private set; } = string.Empty;
    public string MaterialsJson { get; private set; } = "[]";

    private ProductionOrder() { }

    public ProductionOrder(Guid companyId, string documentNumber, Guid? recipeId,
        Guid productId, string productName, Guid warehouseId, DateTime date,
        decimal plannedQuantity, string materialsJson, decimal labourCost, decimal overheadCost,
        string? notes, string deviceId, string createdBy)
    {
        // Unlike Recipe, this constructor validates nothing. Document number, product name and
        // quantities are stored as given, and the order starts in Draft.
        CompanyId = companyId;
        DocumentNumber = documentNumber;
        RecipeId = recipeId;
        ProductId = productId;
        ProductName = productName;
        WarehouseId = warehouseId;
        Date = date.Date;
        PlannedQuantity = plannedQuantity;
        MaterialsJson = materialsJson;
        LabourCost = labourCost;
        OverheadCost = overheadCost;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        Status = ProductionStatus.Draft;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid? RecipeId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    /// <summary>
    /// Null means materials are drawn from the output warehouse, as MaterialsFrom resolves.
    /// </summary>
    public Guid? MaterialsWarehouseId { get; private set; }

    /// <summary>
    /// Where the raw materials are held and drawn from. Left unset, everything
    /// comes from the order's output store.
    /// </summary>
    public Guid MaterialsFrom => MaterialsWarehouseId ?? WarehouseId;

    // Blank or the output store itself means "no separate materials store",
    // and the two are the same thing — store the null, not the echo of it.
    public void SetMaterialsWarehouse(Guid? warehouseId, string modifiedBy)
    {
        // With WarehouseId W, passing W or null stores null and MaterialsFrom returns W. Any other
        // id is kept, and MaterialsFrom returns that id.
        MaterialsWarehouseId = warehouseId == WarehouseId ? null : warehouseId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
    public DateTime Date { get; private set; }
    public decimal PlannedQuantity { get; private set; }
    public decimal ProducedQuantity { get; private set; }
    public decimal MaterialsCost { get; private set; }
    public decimal LabourCost { get; private set; }
    public decimal OverheadCost { get; private set; }
    public decimal WastageCost { get; private set; }
    public string? Notes { get; private set; }
    public ProductionStatus Status { get; private set; }
    public DateTime? IssuedOn { get; private set; }
    public DateTime? CompletedOn { get; private set; }
    public Guid? IssueJournalEntryId { get; private set; }
    public Guid? CompleteJournalEntryId { get; private set; }

    /// <summary>
    /// Changes only the planned figures. Product, warehouses and status stay as they are, and the
    /// current status is not checked first.
    /// </summary>
    public void Edit(DateTime date, decimal plannedQuantity, string materialsJson,
        decimal labourCost, decimal overheadCost, string? notes, string modifiedBy)
    {
        Date = date.Date;
        PlannedQuantity = plannedQuantity;
        MaterialsJson = materialsJson;
        LabourCost = labourCost;
        OverheadCost = overheadCost;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Replaces the planned materials JSON with the snapshot actually issued, records its cost and
    /// the issue journal, and moves the order to InProgress. The previous status is not checked.
    /// </summary>
    public void MarkIssued(DateTime date, string materialsJson, decimal materialsCost,
        Guid? journalEntryId, string modifiedBy)
    {
        IssuedOn = date.Date; MaterialsJson = materialsJson; MaterialsCost = materialsCost;
        IssueJournalEntryId = journalEntryId; Status = ProductionStatus.InProgress;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }

    /// <summary>
    /// Labour and overhead passed here overwrite the planned values from creation or Edit. After
    /// completion they hold the final figures, alongside produced quantity and wastage.
    /// </summary>
    public void MarkCompleted(DateTime date, decimal producedQuantity, decimal labourCost,
        decimal overheadCost, decimal wastageCost, Guid? journalEntryId, string modifiedBy)
    {
        CompletedOn = date.Date; ProducedQuantity = producedQuantity;
        LabourCost = labourCost;
        OverheadCost = overheadCost;
        WastageCost = wastageCost;
        CompleteJournalEntryId = journalEntryId; Status = ProductionStatus.Completed;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }

    public void MarkCancelled(string modifiedBy)
    {
        // Cancelling leaves issue and completion data and both journal links in place.
        Status = ProductionStatus.Cancelled;
        ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy;
    }
}

// ── Order documents ──────────────────────────────────────────────────────

/// <summary>
/// An order document — header. The kind says what sort of order it is; all
/// kinds share one shape and end either converted or cancelled.
/// </summary>
public sealed class OrderDocument : BaseEntity
{
    public string Number { get; private set; } = string.Empty;
    public string PartyName { get; private set; } = string.Empty;

    private OrderDocument() { }

    public OrderDocument(Guid companyId, OrderKind kind, string number,
        string deviceId, string createdBy)
    {
        // An order is open until something acts on it, so that is decided here
        // rather than at the caller.
        CompanyId = companyId;
        // OrderDate, party and totals are not set here. They keep default values until SetDetails
        // and ReplaceLines run.
        Kind = kind;
        Number = number;
        Status = OrderStatus.Open;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public OrderKind Kind { get; private set; }
    public DateTime OrderDate { get; private set; }
    public DateTime? DueDate { get; private set; }
    public Guid PartyId { get; private set; }
    public string? Reference { get; private set; }
    public string? Notes { get; private set; }
    public OrderStatus Status { get; private set; }
    public decimal SubTotal { get; private set; }
    public decimal TaxAmount { get; private set; }
    public decimal TotalAmount { get; private set; }

    /// <summary>Where this one was raised from.</summary>
    public Guid? SourceId { get; private set; }
    public string? SourceNumber { get; private set; }

    /// <summary>What this one became — set once, on the way to another kind of document.</summary>
    public string? ConvertedTo { get; private set; }
    public Guid? ConvertedToId { get; private set; }
    public string? ConvertedToNumber { get; private set; }

    /// <summary>
    /// Callers get a read-only view; lines change only through ReplaceLines, which keeps the totals
    /// in step.
    /// </summary>
    public IReadOnlyCollection<OrderDocumentLine> Lines => _lines.AsReadOnly();
    private readonly List<OrderDocumentLine> _lines = new();

    public void SetDetails(DateTime orderDate, DateTime? dueDate, Guid partyId, string partyName,
        string? reference, string? notes, string modifiedBy)
    {
        // Every edit and both endings call EnsureOpen first, so a converted or cancelled order
        // throws before anything changes.
        EnsureOpen();
        OrderDate = orderDate.Date;
        DueDate = dueDate?.Date;
        PartyId = partyId;
        // The party name must not be null, since Trim is called on it without a check.
        PartyName = partyName.Trim();
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        Touch(modifiedBy);
    }

    /// <summary>
    /// Not guarded by EnsureOpen and does not call Touch. The source can therefore be set in any
    /// status, and ModifiedOn, ModifiedBy and SyncStatus stay unchanged.
    /// </summary>
    public void SetSource(Guid sourceId, string sourceNumber)
    {
        SourceId = sourceId;
        SourceNumber = sourceNumber;
    }

    public void ReplaceLines(IEnumerable<OrderDocumentLine> lines, string modifiedBy)
    {
        EnsureOpen();
        // Lines are replaced, not merged. Totals are summed over _lines after AddRange, so a
        // lazily built sequence is enumerated only once. For example, amounts 100 and 50 with
        // taxes 5 and 2.50 give SubTotal 150, TaxAmount 7.50 and TotalAmount 157.50.
        _lines.Clear();
        _lines.AddRange(lines);
        SubTotal = _lines.Sum(l => l.Amount);
        TaxAmount = _lines.Sum(l => l.TaxAmount);
        TotalAmount = SubTotal + TaxAmount;
        Touch(modifiedBy);
    }

    public void MarkConverted(string to, Guid id, string number, string modifiedBy)
    {
        // Because the order becomes Converted here, EnsureOpen lets this succeed only once. A
        // second call or a later Cancel throws.
        EnsureOpen();
        Status = OrderStatus.Converted;
        ConvertedTo = to;
        ConvertedToId = id;
        ConvertedToNumber = number;
        Touch(modifiedBy);
    }

    public void Cancel(string modifiedBy)
    {
        EnsureOpen();
        Status = OrderStatus.Cancelled;
        Touch(modifiedBy);
    }

    private void EnsureOpen()
    {
        if (Status != OrderStatus.Open)
            throw new InvalidOperationException($"{Number} is {Status.ToString().ToLowerInvariant()} and can't be changed.");
    }

    private void Touch(string modifiedBy)
    {
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
        // Setting SyncStatus to Pending flags the order for sync after every change that goes
        // through Touch.
        SyncStatus = SyncStatus.Pending;
    }
}

/// <summary>One line on an order document.</summary>
public sealed class OrderDocumentLine : BaseEntity
{
    public string ProductCode { get; private set; } = string.Empty;
    public string ProductName { get; private set; } = string.Empty;

    private OrderDocumentLine() { }

    public OrderDocumentLine(Guid orderDocumentId, int lineNumber, Guid productId,
        string productCode, string productName, string? unit,
        decimal quantity, decimal rate, decimal taxPercent,
        string deviceId, string createdBy)
    {
        // OrderDocumentId and LineNumber are taken as given; ReplaceLines does not check them
        // against the document.
        OrderDocumentId = orderDocumentId;
        LineNumber = lineNumber;
        ProductId = productId;
        ProductCode = productCode;
        ProductName = productName;
        Unit = unit;
        Quantity = quantity;
        Rate = rate;
        TaxPercent = taxPercent;
        // Amount is rounded to two places with Math.Round's default banker's rounding, and tax is
        // worked out from that rounded amount. For example, 3 × 3.335 = 10.005 becomes 10.00, and
        // 5% tax on it is 0.50.
        Amount = Math.Round(quantity * rate, 2);
        TaxAmount = Math.Round(Amount * taxPercent / 100m, 2);
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid OrderDocumentId { get; private set; }
    public int LineNumber { get; private set; }
    public Guid ProductId { get; private set; }
    public string? Unit { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal Rate { get; private set; }
    public decimal TaxPercent { get; private set; }
    /// <summary>
    /// Amount and TaxAmount have no setters after construction. Changing quantity or rate means
    /// building a new line and passing it to ReplaceLines.
    /// </summary>
    public decimal Amount { get; private set; }
    public decimal TaxAmount { get; private set; }
}
