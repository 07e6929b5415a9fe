/*
 * Turns parsed import rows into product create or update commands sent through the mediator,
 * passing each result to ImportPlanner.Fail, and reads trimmed cell text from a sheet row.
 */
using Microsoft.Extensions.Logging;
using MediatR;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Products;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

internal sealed partial class ImportPlanner
{
    private sealed partial class NewProductRow
    {
        /// <summary>
        /// Missing cost and sale become 0, tax rate "18%" and unit "PCS"; warehouse, quantity and
        /// opening rate are sent only when qty is above zero, so qty 0 sends all three as null.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> CreateProductAsync(ImportRunContext ctx) =>
            ImportPlanner.Fail(await ctx.Sender.Send(new Lornelor.Application.Features.Products.CreateProductCommand(newCode, name, sheetRow.v.OrNull("barcode"), null, category?.Id, brand?.Id, null,
                cost ?? 0m, sale ?? 0m, 0, 0, hsCode, taxRate ?? "18%", unit ?? "PCS", saleType.ScenarioId, qty > 0 ? whId : null, qty > 0 ? qty : null, qty > 0 ? new System.Nullable<decimal>(openingRate) : null, null, null, null, false, true), ctx.Ct));
    }

    private sealed class ExistingProductUpdate
    {
        /// <summary>
        /// m is the stored product; creation holds the values parsed from the sheet row.
        /// </summary>
        public Lornelor.Domain.Entities.Product m; public NewProductRow creation;

        /// <summary>
        /// Each field takes the sheet value when it is non-null, else keeps the stored one; sale
        /// type is replaced only if the row has a saletype column or the stored value is blank.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> UpdateProductAsync(ImportRunContext ctx) =>
            ImportPlanner.Fail(await ctx.Sender.Send(new Lornelor.Application.Features.Products.UpdateProductCommand(
                m.Id, m.Code, creation.sheetRow.v.OrNull("barcode") ?? m.Barcode, creation.name, m.Description,
                creation.category?.Id ?? m.CategoryId, creation.brand?.Id ?? m.BrandId, m.UnitId,
                creation.cost ?? m.CostPrice, creation.sale ?? m.SalePrice, m.MinStock, m.ReorderLevel, null,
                creation.hsCode ?? m.HsCode, creation.taxRate ?? m.TaxRate, creation.unit ?? m.UnitOfMeasure,
                creation.sheetRow.v.Has("saletype") || string.IsNullOrWhiteSpace(m.SaleType) ? creation.saleType.ScenarioId : m.SaleType,
                m.SroScheduleNo, m.SroItemSerialNo, m.RetailPrice, false, null, true), ctx.Ct));
    }

    private sealed class RowCellReader
    {
        public ImportSheetRow r;
        /// <summary>
        /// A column index past the row's cells yields an empty string, e.g. key 5 with 3 cells
        /// returns "".
        /// </summary>
        internal string CellText(System.Collections.Generic.KeyValuePair<int, string> column) => (column.Key < r.Cells.Count ? r.Cells[column.Key] : null)?.Trim() ?? string.Empty;
    }
}
