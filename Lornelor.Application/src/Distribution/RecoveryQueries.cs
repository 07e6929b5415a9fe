/*
 * Holds one invoice's recovery data, including customer, route and credit terms, and works out the
 * outstanding balance from the stored totals.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Balance is recomputed on each read as Total minus Paid, so 500 total and 120 paid gives 380.
/// </summary>
public sealed record RecoveryLineDto(Guid InvoiceId, string InvoiceNumber, DateTime InvoiceDate, Guid CustomerId,
    string CustomerCode, string CustomerName, string? Address, string? Phone, Guid? RouteId, string? Route,
    decimal Total, decimal Paid, int Days, int CreditDays, bool Overdue)
{ public decimal Balance => Total - Paid; }
