/*
 * Invoice list filters, due-date statuses from Paid to Upcoming, and the kinds of saved note:
 * credit, debit or dispatch.
 */
using Lornelor.Application.Common;
using MediatR;
using Lornelor.Domain;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public enum InvoiceListFilter
{
   All,
   Unpaid,
   Draft,
   Paid,
   NotPostedToFbr,
   PostedToFbr
}

public enum InvoiceDueStatus { Paid, NoDueDate, Overdue, DueToday, DueSoon, Upcoming }

public enum SavedNoteKind
{
  Credit,
  Debit,
  Dispatch
}
