/*
 * Builds a SalesInvoiceDto from invoice fields and adds the outstanding balance, the due status
 * and its label. The extension overload reads these fields from a SalesInvoice entity and forwards
 * them to the explicit overload, so both paths yield the same values.
 */
using System;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public static class SalesInvoiceDtoMapper
{
    public static SalesInvoiceDto ToDto(
        Guid id,
        string invoiceNumber,
        Guid? customerId,
        string customerName,
        decimal totalAmount,
        decimal paidAmount,
        DateTime invoiceDate,
        DateTime? dueDate,
        DocumentStatus status,
        PaymentStatus paymentStatus,
        DateTime today,
        string? fbrPostMessage = null)
    {
        // The due status depends on the today value the caller passes, so the same invoice can map
        // to a different status on a later day.
        var due = InvoiceDueStatusHelper.Compute(dueDate, paymentStatus, today);
        // Overpayment clamps to zero: a total of 1000 with 1200 paid gives 0 rather than -200,
        // while 400 paid gives 600.
        var balance = Math.Max(0, totalAmount - paidAmount);

        return new SalesInvoiceDto(
            id,
            invoiceNumber,
            customerName,
            totalAmount,
            invoiceDate,
            status,
            paymentStatus,
            fbrPostMessage,
            customerId,
            dueDate,
            balance,
            due,
            InvoiceDueStatusHelper.GetLabel(due));
    }

    public static SalesInvoiceDto ToDto(this SalesInvoice invoice, DateTime today, string? fbrPostMessage = null) =>
        ToDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.CustomerId,
            invoice.CustomerName,
            invoice.TotalAmount,
            invoice.PaidAmount,
            invoice.InvoiceDate,
            invoice.DueDate,
            invoice.Status,
            invoice.PaymentStatus,
            today,
            fbrPostMessage);
}
