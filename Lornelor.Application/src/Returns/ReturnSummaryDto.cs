/*
 * Summary record of one return, with computed flags derived from its round-off amount and status.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Returns;

public record ReturnSummaryDto(
    Guid Id,
    string Number,
    DateTime Date,
    string PartyName,
    string SourceNumber,
    decimal GoodsValue,
    decimal TaxAmount,
    decimal TotalAmount,
    string Reason,
    DocumentStatus Status = DocumentStatus.Posted,
    decimal RoundOff = 0m)
{
    public bool HasRoundOff => RoundOff != 0m;

    public bool IsCancelled => Status == DocumentStatus.Cancelled;

    /// <summary>
    /// Any status other than Cancelled, including the default Posted, makes this true.
    /// </summary>
    public bool CanCancel => !IsCancelled;
}
