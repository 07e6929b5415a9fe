/*
 * Declares a MediatR request, keyed by a Sale flag and an optional date range, that yields a
 * Result wrapping a list of documents, each with its payment records.
 */
using System;
using System.Collections.Generic;
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting;

public sealed record GetDocumentsWithPaymentsQuery(
    bool Sale,
    DateTime? FromDate = null,
    DateTime? ToDate = null
) : IRequest<Result<IReadOnlyList<DocumentWithPaymentsDto>>>;

public sealed record DocumentWithPaymentsDto(
    Guid DocumentId,
    string Number,
    DateTime Date,
    Guid? PartyId,
    string Party,
    decimal Total,
    decimal Paid,
    IReadOnlyList<DocumentPaymentDto> Payments)
{
    /// <summary>
    /// Computed on each read, not stored: a Total of 100 with 60 Paid gives 40, and overpayment
    /// gives a negative value.
    /// </summary>
    public decimal Balance => Total - Paid;
}

public sealed record DocumentPaymentDto(
    DateTime? Date,
    string Number,
    string Reference,
    decimal Amount);
