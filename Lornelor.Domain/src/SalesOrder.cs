/*
 * Keeps a sales order with its lines. Each added line makes it sum the line totals into SubTotal
 * and add TaxAmount to give TotalAmount. TaxAmount is not assigned anywhere in this class. Confirm
 * sets Confirmed from any status, because it does no status check.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class SalesOrder : BaseEntity
{
    private readonly List<SalesOrderLine> _lines = new();

    public string DocumentNumber { get; private set; } = string.Empty;

    private SalesOrder() { }

    public SalesOrder(Guid companyId, string documentNumber, Guid customerId, DateTime orderDate, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        DocumentNumber = documentNumber;
        CustomerId = customerId;
        // Only the date part is stored, and each new order starts as Draft.
        OrderDate = orderDate.Date;
        Status = DocumentStatus.Draft;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid CustomerId { get; private set; }
    public Guid? QuotationId { get; private set; }
    public DateTime OrderDate { get; private set; }
    public DocumentStatus Status { get; private set; }
    public decimal SubTotal { get; private set; }
    public decimal TaxAmount { get; private set; }
    public decimal TotalAmount { get; private set; }
    public IReadOnlyCollection<SalesOrderLine> Lines => _lines.AsReadOnly();

    public void AddLine(SalesOrderLine line)
    {
        _lines.Add(line);
        Recalculate();
    }

    public void Confirm(string modifiedBy)
    {
        Status = DocumentStatus.Confirmed;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    private void Recalculate()
    {
        SubTotal = _lines.Sum(l => l.LineTotal);
        // TaxAmount is not set in this class, so the total is SubTotal plus whatever TaxAmount
        // already holds.
        TotalAmount = SubTotal + TaxAmount;
    }
}
