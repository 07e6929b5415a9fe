/*
 * Immutable record holding one sales invoice's amounts, dates, statuses and customer link.
 * Optional fields default to null, zero or NoDueDate, so callers can omit them. Computed
 * properties rebuild a colour, a reminder flag and a due-date text on each read.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed record SalesInvoiceDto(
    Guid Id,
    string InvoiceNumber,
    string CustomerName,
    decimal TotalAmount,
    DateTime InvoiceDate,
    DocumentStatus Status,
    PaymentStatus PaymentStatus,
    string? FbrPostMessage = null,
    Guid? CustomerId = null,
    DateTime? DueDate = null,
    decimal BalanceDue = 0,
    InvoiceDueStatus DueStatus = InvoiceDueStatus.NoDueDate,
    string? DueStatusLabel = null)
{
    public string DueStatusColor => InvoiceDueStatusHelper.GetColor(DueStatus);
    /// <summary>
    /// A reminder needs both a status the helper allows and a customer; a null CustomerId blocks
    /// it.
    /// </summary>
    public bool CanSendReminder => InvoiceDueStatusHelper.CanRemind(DueStatus) && CustomerId.HasValue;
    /// <summary>
    /// A missing DueDate shows a dash; month abbreviations follow the current culture.
    /// </summary>
    public string DueDateDisplay => DueDate?.ToString("dd MMM yyyy") ?? "—";
}
