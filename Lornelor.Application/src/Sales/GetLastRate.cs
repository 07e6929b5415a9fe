using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

public sealed record LastRateDto(decimal Rate, DateTime Date, string Number)
{
    /// <summary>
    /// N2 gives two decimals with culture group separators, so 1234.5 shows as 1,234.50 under
    /// en-US.
    /// </summary>
    public string Text => $"Last rate {Rate:N2} on {Date:dd MMM yyyy} ({Number})";
}

/// <summary>
/// Last sale rate for an item to a customer (or last purchase rate from a supplier).
/// </summary>
public sealed record GetLastRateQuery(bool Sale, Guid PartyId, Guid ProductId)
    : IRequest<Result<LastRateDto?>>;
