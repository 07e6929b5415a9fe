using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    // One stock history row with the document it came from.
    private sealed partial record Movement
    {
        public DocumentReferenceType RefType { get; init; } = RefType;
        /// <summary>
        /// Nullable, so a movement can carry a reference type and number without pointing to a
        /// document id.
        /// </summary>
        public Guid? RefId { get; init; } = RefId;
        public string RefNumber { get; init; } = RefNumber;
        public string Notes { get; init; } = Notes;
        /// <summary>
        /// Not nullable, so every movement is recorded against exactly one warehouse.
        /// </summary>
        public Guid WarehouseId { get; init; } = WarehouseId;
        public decimal UnitCost { get; init; } = UnitCost;
    }

    // The master data of a stockable item as the reports print it.
    private sealed record StockItem(
        Guid Id, string Code, string Name, string UnitOfMeasure, string ItemGroup,
        Guid? CategoryId, Guid? BrandId, string SaleType, string HsCode,
        Guid? DefaultSupplierId, string Barcode, decimal SalePrice, decimal ReorderLevel);

    // An item's quantities and values over a reporting window.
    private sealed record StockFigures(
        decimal Opening, decimal Added, decimal Sold, decimal Other, decimal Closing,
        decimal OpeningValue, decimal InValue, decimal OutValue, decimal ClosingValue,
        bool Moved);
}
