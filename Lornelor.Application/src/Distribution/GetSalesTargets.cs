using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// One monthly sales target plus its achievement. <c>ProductId null</c>
/// means the target is for the item group, or for all sales when no group is set.
/// </summary>
public sealed record SalesTargetDto(
    Guid Id,
    DateTime Month,
    Guid EmployeeId,
    string? Salesman,
    Guid? ProductId,
    string? ProductName,
    string? ItemGroup,
    decimal TargetValue,
    decimal TargetQuantity,
    decimal AchievedValue,
    decimal AchievedQuantity)
{
    /// <summary>What the target points at: the product, else the group, else all sales.</summary>
    public string For => ProductName ?? (ItemGroup is null ? "All sales" : $"Group: {ItemGroup}");

    /// <summary>Percent of the value target achieved (0 when there is no target).</summary>
    public decimal ValuePercent =>
        TargetValue > 0 ? Math.Round(AchievedValue * 100m / TargetValue, 1) : 0;

    /// <summary>Percent of the quantity target achieved (0 when there is no target).</summary>
    public decimal QuantityPercent =>
        TargetQuantity > 0 ? Math.Round(AchievedQuantity * 100m / TargetQuantity, 1) : 0;
}

/// <summary>
/// The sales targets for the given month.
/// </summary>
public sealed record GetSalesTargetsQuery(DateTime Month)
    : IRequest<Result<IReadOnlyList<SalesTargetDto>>>;
