/*
 * Input records for invoice lines and for id/description list entries. FbrLineItemInput matches
 * the item request fields but holds ExtraTax as a decimal, has no totalValues, and leaves
 * PetroleumLevyOn null by default.
 */
namespace Lornelor.Application.Features.Fbr;

public sealed record FbrLineItemInput(
    string HsCode,
    string ProductDescription,
    string Rate,
    string UnitOfMeasure,
    decimal Quantity,
    decimal ValueSalesExcludingSt,
    decimal FixedNotifiedValueOrRetailPrice,
    decimal SalesTaxApplicable,
    decimal SalesTaxWithheldAtSource,
    decimal ExtraTax,
    decimal FurtherTax,
    string SroScheduleNo,
    decimal FedPayable,
    decimal Discount,
    string SaleType,
    string SroItemSerialNo,
    string? PetroleumLevyOn = null);

public sealed record FbrListItem(int Id, string Desc);
