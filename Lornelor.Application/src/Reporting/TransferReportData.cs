/*
 * Defines the row records that transfer reports return, plus a helper that turns a whole number of
 * days into an ageing bucket label.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

public sealed record TransferInTransitRowDto(
    Guid OrderId, string OrderNumber, DateTime IssuedDate, int Days, string Age,
    string FromWarehouse, string? ToWarehouse, string ProductCode, string ProductName,
    string Unit, decimal Quantity, decimal UnitCost, decimal Value,
    DateTime? ExpectedDate, bool Overdue, string? VehicleNo);

public sealed record TransferRegisterRowDto(
    Guid OrderId, string OrderNumber, DateTime OrderDate, string Status,
    string FromWarehouse, string? ToWarehouse, string ProductCode, string ProductName, string Unit,
    decimal Requested, decimal Sent, decimal Received, decimal Short, decimal InTransit, decimal Value,
    string? Purpose, DateTime? IssuedDate, DateTime? ReceivedDate);

/// <summary>
/// AgeOf tests each upper bound in ascending order, so boundary days stay in the lower bucket: 7
/// gives 0–7, 8 gives 8–15, 30 gives 16–30 and 31 gives Over 30; zero and negative counts fall into
/// the first bucket.
/// </summary>
internal static class TransferReportData
{
    // Ageing buckets (0–7 / 8–15 / 16–30 / over).
    public static string AgeOf(int days) => days <= 7 ? "0–7 days" : days <= 15 ? "8–15 days" : days <= 30 ? "16–30 days" : "Over 30 days";
}
