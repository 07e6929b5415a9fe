/*
 * Declares a MediatR request for open sale or purchase documents, answered with a Result holding a
 * read-only list of rows that each carry totals and overdue days.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

public sealed record OpenDocumentRowDto(
    Guid DocumentId,
    Guid? SupplierId,
    string Party,
    string? Phone,
    string Number,
    string? Reference,
    DateTime InvoiceDate,
    DateTime? DueDate,
    int DaysOverdue,
    decimal Total,
    decimal Paid)
{
    /// <summary>
    /// Computed on every read rather than stored, so Total 100 and Paid 40 give 60, and overpayment
    /// gives a negative balance.
    /// </summary>
    public decimal Balance => Total - Paid;
}

public sealed record GetOpenDocumentsQuery(
    bool Sale,
    DateTime? AsOf = null,
    bool OverdueOnly = false) : IRequest<Result<IReadOnlyList<OpenDocumentRowDto>>>;
