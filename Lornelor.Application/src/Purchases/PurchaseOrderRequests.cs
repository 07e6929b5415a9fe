using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Features.Inventory;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// One purchase bill line. It holds either a product, with the quantity in the product's stock
/// unit, or a service. For a service line, <see cref="ServiceId"/> is set and
/// <see cref="ProductId"/> stays empty. The display quantity, unit and description sit beside
/// the stock figures.
/// <para><paramref name="SchemeRate"/> is the tax-rate reduction, and
/// <paramref name="DiscountAmount"/> is the fixed-amount reduction.</para>
/// <para>A line may carry several <see cref="Serials"/>, separated by newlines, commas or
/// semicolons.</para>
/// </summary>
public record DocumentLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    Guid? ServiceId = null,
    decimal SchemeRate = 0,
    decimal DiscountAmount = 0,
    string? UnitOfMeasure = null,
    string? SroScheduleNo = null,
    string? SroItemSerialNo = null,
    string? FbrScenarioId = null,
    decimal? RetailPrice = null,
    decimal? DisplayQuantity = null,
    string? DisplayUnit = null,
    string? LineDescription = null,
    string? BatchNo = null,
    DateTime? ExpiryDate = null,
    string? Serials = null)
{
    /// <summary>The line's serial numbers, split into a list.</summary>
    public IReadOnlyList<string> SerialList => StockTracking.SplitSerials(Serials);

    /// <summary>True when the line bills a service rather than a product.</summary>
    public bool IsServiceLine => ServiceId is not null && ServiceId != Guid.Empty;

    /// <summary>
    /// ServiceId stays null, so IsServiceLine is false. Every optional field keeps its default:
    /// zero scheme rate and discount, no serials.
    /// </summary>
    public static DocumentLineInput ForProduct(Guid productId, decimal quantity, decimal unitPrice) =>
        new(productId, quantity, unitPrice);

    /// <summary>
    /// ProductId is set to Guid.Empty here. IsServiceLine is true only when serviceId is neither
    /// null nor Guid.Empty, so passing Guid.Empty yields a line that is not treated as a service.
    /// </summary>
    public static DocumentLineInput ForService(Guid serviceId, decimal quantity, decimal unitPrice) =>
        new(Guid.Empty, quantity, unitPrice, ServiceId: serviceId);
}

/// <summary>
/// Days defaults to 7. The result reuses the Sales feature's DailySalesChartPoint, so changing that
/// type changes this query's result too.
/// </summary>
public record GetPurchaseChartDataQuery(int Days = 7)
    : IRequest<Result<IReadOnlyList<Lornelor.Application.Features.Sales.DailySalesChartPoint>>>;
