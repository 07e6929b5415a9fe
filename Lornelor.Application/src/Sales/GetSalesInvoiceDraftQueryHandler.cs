/*
 * Loads one sales invoice, its live lines, any active recurring schedule and its extra fields, and
 * returns them as one DTO so the invoice can be reopened in the editor or shown read-only. Checks
 * run in a fixed order: permission, tenant, existence in the company, status, then POS flag. Each
 * failed check returns a failed Result with a message instead of throwing. Every read uses
 * AsNoTracking, so the context does not track the loaded rows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Loads a Sales Invoice for reopening. Only Draft invoices can be edited (others may be
/// loaded for viewing); POS sales are not editable through this path.
/// </summary>
public record GetSalesInvoiceDraftQuery(Guid Id, bool ForViewing = false) : IRequest<Result<SalesInvoiceDraftDto>>;

public sealed class GetSalesInvoiceDraftQueryHandler
    : IRequestHandler<GetSalesInvoiceDraftQuery, Result<SalesInvoiceDraftDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetSalesInvoiceDraftQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<SalesInvoiceDraftDto>> Handle(
        GetSalesInvoiceDraftQuery request, CancellationToken cancellationToken)
    {
        // The create-invoice permission is checked first and is required even when ForViewing is
        // true.
        if (!_currentUser.HasPermission("CanCreateInvoice"))
            return Result.Failure<SalesInvoiceDraftDto>("You do not have permission to edit invoices.");

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<SalesInvoiceDraftDto>();

        // Matching on company and the deleted flag makes an Id from another tenant, or a
        // soft-deleted invoice, give the same "Invoice not found" failure.
        var invoice = await _context.SalesInvoices.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == request.Id && i.CompanyId == companyId && !i.IsDeleted,
                cancellationToken);
        if (invoice is null)
            return Result.Failure<SalesInvoiceDraftDto>("Invoice not found.");
        // A non-draft invoice gets through only when ForViewing is true; for example, a confirmed
        // invoice requested with ForViewing false fails here.
        if (invoice.Status != Domain.Enums.DocumentStatus.Draft && !request.ForViewing)
            return Result.Failure<SalesInvoiceDraftDto>("Only draft invoices can be edited.");
        // This runs after the status check, so a POS sale is refused even when it is only being
        // viewed.
        if (invoice.IsPosSale)
            return Result.Failure<SalesInvoiceDraftDto>("POS sales cannot be edited from this screen.");

        // Soft-deleted lines are skipped and the rest come back in LineNumber order, mapped to
        // DTOs inside the query.
        var lines = await _context.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == invoice.Id && !l.IsDeleted)
            .OrderBy(l => l.LineNumber)
            .Select(l => new SalesInvoiceDraftLineDto(
                l.ProductId, l.ProductCode, l.ProductName,
                l.Quantity, l.UnitPrice, l.ServiceId,
                l.SchemeRate, l.DiscountAmount, l.UnitOfMeasure,
                l.SroScheduleNo, l.SroItemSerialNo, l.FbrScenarioId,
                l.RetailPrice, l.DisplayQuantity, l.DisplayUnit, l.LineDescription))
            .ToListAsync(cancellationToken);

        // An invoice with zero live lines and a non-blank description is a quick invoice; zero
        // lines with a blank description gives false.
        var isQuickInvoice = lines.Count == 0 && !string.IsNullOrWhiteSpace(invoice.Description);

        // Only an active schedule whose source is this invoice counts; if several match,
        // FirstOrDefault takes one of them.
        var schedule = await _context.RecurringInvoiceSchedules.AsNoTracking()
            .FirstOrDefaultAsync(s => s.CompanyId == companyId && s.SourceInvoiceId == invoice.Id && s.IsActive,
                cancellationToken);
        // When a schedule exists, its enabled flag is set to true; when there is none, recurring
        // stays null.
        RecurringInvoiceSettingsDto? recurring = schedule is null
            ? null
            : new RecurringInvoiceSettingsDto(
                true, schedule.Frequency, schedule.AutoConfirm,
                schedule.NextRunOn, schedule.EndOn);

        // Null text fields become empty strings and a missing salesman becomes Guid.Empty. Charges
        // and custom fields are read from their JSON columns through InvoiceExtraData. IsFbrPosted
        // is true when an FBR invoice number is present and not blank.
        return Result.Success(new SalesInvoiceDraftDto(
            invoice.Id, invoice.InvoiceNumber, invoice.Status,
            invoice.CustomerId, invoice.CustomerName, invoice.WarehouseId,
            invoice.InvoiceDate, invoice.DueDate,
            invoice.TotalAmount, invoice.TaxAmount,
            invoice.FurtherTaxAmount, invoice.FedPayableAmount, invoice.AdvanceTaxAmount,
            invoice.DiscountAmount,
            invoice.SalesTaxPercent, invoice.FurtherTaxPercent,
            invoice.FedPercent, invoice.AdvanceTaxPercent, invoice.DiscountPercent,
            invoice.PostToFbr, invoice.Description, isQuickInvoice, invoice.PaymentMode,
            lines, recurring,
            new SalesInvoiceExtrasInput(
                CustomerOrderNumber: invoice.CustomerOrderNumber,
                CustomerOrderDate: invoice.CustomerOrderDate,
                DeliveryChallanNumber: invoice.DeliveryChallanNumber,
                BuiltyNumber: invoice.BuiltyNumber,
                Transporter: invoice.Transporter,
                BuyerAtlStatus: invoice.BuyerAtlStatus,
                BuyerAtlCheckedOn: invoice.BuyerAtlCheckedOn,
                AdvanceTaxSection: invoice.AdvanceTaxSection,
                FbrScenarioId: invoice.FbrScenarioId,
                BuyerOnIncomeTaxAtl: invoice.BuyerOnIncomeTaxAtl,
                IncomeTaxAtlCheckedOn: invoice.IncomeTaxAtlCheckedOn,
                CustomerNote: invoice.CustomerNote ?? "",
                DeliverTo: invoice.DeliverTo ?? "",
                DeliveryCharges: invoice.DeliveryCharges,
                SalesmanId: invoice.SalesmanId ?? Guid.Empty,
                SalesmanName: invoice.SalesmanName,
                Charges: InvoiceExtraData.Charges(invoice.ExtraChargesJson),
                CustomFields: InvoiceExtraData.Fields(invoice.CustomFieldsJson),
                Tag: invoice.Tag ?? "",
                PassDate: invoice.PassDate),
            IsFbrPosted: !string.IsNullOrWhiteSpace(invoice.FbrInvoiceNumber)));
    }
}
