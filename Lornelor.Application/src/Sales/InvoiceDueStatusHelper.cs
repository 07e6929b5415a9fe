/*
 * Classifies an invoice's due state from its due date, its payment status and the current day. It
 * also maps each state to a label, a hex colour and whether a reminder may be sent. The checks run
 * in a fixed order, so a paid invoice is Paid even when its due date has passed, and an unpaid
 * invoice with no due date is NoDueDate.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public static class InvoiceDueStatusHelper
{
    public static InvoiceDueStatus Compute(DateTime? dueDate, PaymentStatus paymentStatus, DateTime today)
    {
        if (paymentStatus == PaymentStatus.Paid)
            return InvoiceDueStatus.Paid;

        if (!dueDate.HasValue)
            return InvoiceDueStatus.NoDueDate;

        // Time of day is dropped on both sides, so only calendar days are compared.
        var due = dueDate.Value.Date;

        if (due < today.Date)
            return InvoiceDueStatus.Overdue;

        if (due == today.Date)
            return InvoiceDueStatus.DueToday;

        // If today is the 10th, due dates from the 11th to the 17th are DueSoon, and the 18th or
        // later is Upcoming.
        if (due <= today.Date.AddDays(7))
            return InvoiceDueStatus.DueSoon;

        return InvoiceDueStatus.Upcoming;
    }

    public static string GetLabel(InvoiceDueStatus status) => status switch
    {
        InvoiceDueStatus.NoDueDate => "No due date",
        InvoiceDueStatus.Upcoming => "Upcoming",
        InvoiceDueStatus.DueSoon => "Due soon",
        InvoiceDueStatus.DueToday => "Due today",
        InvoiceDueStatus.Overdue => "Overdue",
        InvoiceDueStatus.Paid => "Paid",
        _ => status.ToString()
    };

    public static string GetColor(InvoiceDueStatus status) => status switch
    {
        InvoiceDueStatus.Overdue => "#DC2626",
        InvoiceDueStatus.DueToday => "#EA580C",
        InvoiceDueStatus.DueSoon => "#D97706",
        InvoiceDueStatus.Upcoming => "#2563EB",
        InvoiceDueStatus.Paid => "#16A34A",
        _ => "#64748B"
    };

    /// <summary>
    /// Upcoming also allows a reminder. NoDueDate, Paid and any unlisted value do not.
    /// </summary>
    public static bool CanRemind(InvoiceDueStatus status) =>
        status is InvoiceDueStatus.DueSoon or InvoiceDueStatus.DueToday or InvoiceDueStatus.Overdue or InvoiceDueStatus.Upcoming;
}
