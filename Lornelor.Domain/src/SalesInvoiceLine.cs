namespace Lornelor.Domain.Entities;

/// <summary>
/// Invoice line. It is either a product line or, via ForService, a service line with an empty
/// product id.
/// </summary>
public sealed class SalesInvoiceLine : DocumentLineBase
{
    private SalesInvoiceLine() { }

    public SalesInvoiceLine(
        Guid salesInvoiceId,
        int lineNumber,
        Guid productId,
        string productCode,
        string productName,
        decimal quantity,
        decimal unitPrice,
        string deviceId,
        string createdBy,
        Guid? serviceId = null)
    {
        SalesInvoiceId = salesInvoiceId;
        ServiceId = serviceId;
        SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    /// <summary>Service line — goes on the same invoice as a product line. Pairs with <see cref="ServiceId"/>; the product id is Guid.Empty and the product code is "SVC".</summary>
    public static SalesInvoiceLine ForService(Guid salesInvoiceId, int lineNumber, Guid serviceId, string serviceName, decimal quantity, decimal unitPrice, string deviceId, string createdBy)
        => new(salesInvoiceId, lineNumber, Guid.Empty, "SVC", serviceName, quantity, unitPrice, deviceId, createdBy, serviceId);

    public Guid SalesInvoiceId { get; private set; }
    public string? UnitOfMeasure { get; private set; }

    public void SetUnitOfMeasure(string? unitOfMeasure)
    {
        UnitOfMeasure = string.IsNullOrWhiteSpace(unitOfMeasure) ? null : unitOfMeasure.Trim();
    }

    // Quantity and unit as displayed on the invoice.
    public decimal? DisplayQuantity { get; private set; }
    public string? DisplayUnit { get; private set; }

    public void SetDisplayQuantity(decimal? quantity, string? unit)
    {
        // A zero or negative quantity is dropped. The unit is kept or cleared independently of the
        // quantity.
        DisplayQuantity = quantity.HasValue && quantity.Value > 0 ? quantity : null;
        DisplayUnit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
    }

    /// <summary>Display-friendly quantity string: number + unit, or just the unit.</summary>
    public static string? DisplayText(decimal? quantity, string? unit)
        => quantity.HasValue && quantity.Value > 0
            ? $"{quantity.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {unit}".Trim()
            : string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();

    /// <summary>Free-text line description that prints under the item name.</summary>
    public string? LineDescription { get; private set; }

    public void SetLineDescription(string? description)
    {
        LineDescription = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
    }

    /// <summary>SRO (Statutory Regulatory Order) schedule number this line's
    /// sale is covered under.</summary>
    public string? SroScheduleNo { get; private set; }
    /// <summary>SRO serial number within <see cref="SroScheduleNo"/>.</summary>
    public string? SroItemSerialNo { get; private set; }

    public void SetSro(string? sroScheduleNo, string? sroItemSerialNo)
    {
        SroScheduleNo = string.IsNullOrWhiteSpace(sroScheduleNo) ? null : sroScheduleNo.Trim();
        SroItemSerialNo = string.IsNullOrWhiteSpace(sroItemSerialNo) ? null : sroItemSerialNo.Trim();
    }

    /// <summary>MRP (retail price) captured at invoice time. 0 = not captured.</summary>
    public decimal RetailPrice { get; private set; }

    public void SetRetailPrice(decimal retailPrice)
    {
        // Negative values become 0, which means the price was not captured.
        RetailPrice = Math.Max(0m, retailPrice);
    }

    /// <summary>FBR scenario id (SN code) of this line's sale type.</summary>
    public string? FbrScenarioId { get; private set; }

    public void SetFbrScenario(string? scenarioId)
    {
        FbrScenarioId = string.IsNullOrWhiteSpace(scenarioId) ? null : scenarioId.Trim();
    }

    public decimal SchemeRate { get; private set; }
    public decimal DiscountAmount { get; private set; }

    /// <summary>Gross line amount before any scheme discount.</summary>
    public decimal GrossAmount => Math.Round(Quantity * UnitPrice, 2);

    /// <summary>Applies a sales scheme: gross (qty × unit price) less the scheme
    /// discount becomes the line total.</summary>
    public void ApplyScheme(decimal schemeRate, decimal discountAmount)
    {
        SchemeRate = Math.Max(0m, schemeRate);
        // The discount is rounded to 2 dp and clamped between 0 and gross, so the line total never
        // goes negative. For example, a gross of 125.00 with a discount of 150 leaves a total of
        // 0.
        DiscountAmount = Math.Clamp(Math.Round(discountAmount, 2), 0m, GrossAmount);
        // This replaces the line total set through SetLine. GrossAmount uses the default to-even
        // midpoint rounding.
        LineTotal = GrossAmount - DiscountAmount;
    }

    /// <summary>
    /// Set on a service line; null on a normal product line.
    /// A zero Guid is treated as unspecified.
    /// </summary>
    public Guid? ServiceId { get; private set; }

    /// <summary>
    /// Guid.Empty counts as no service, so such a line is treated as a product line.
    /// </summary>
    public bool IsServiceLine => ServiceId.HasValue && ServiceId.Value != Guid.Empty;
}
