/*
 * Builds the starting data shared by the tests in this folder and unwraps request results.
 * CreateAsync signs up, takes the first listed warehouse, and creates one customer, one supplier
 * and two products with opening stock in that warehouse. The ids it returns feed the tests, and
 * SellAsync uses them to invoice that customer.
 */
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;

namespace Lornelor.Tests.Jobs.G;

/// <summary>A signed-up business with a customer, a supplier and two stocked products, as a user sets it up.</summary>
internal sealed record GSeed(Guid Warehouse, Guid Customer, Guid Supplier, Guid Pen, Guid Ink)
{
    public static async Task<GSeed> CreateAsync(TestHost host)
    {
        await host.SignUpAsync();
        // The seeded products and sales all use this first listed warehouse.
        var warehouse = (await host.SendAsync(new GetWarehousesQuery())).Value.First().Id;
        var customer = Ok(await host.SendAsync(new CreateCustomerCommand("C1", "Ali Stores", Address: "Main Bazar", City: "Lahore")));
        var supplier = Ok(await host.SendAsync(new CreateSupplierCommand("S1", "Karachi Mills", Address: "SITE")));
        // The opening stock is 100 pens and 40 ink bottles at their cost prices, and the tests'
        // stock and cost figures start from these.
        var pen = Ok(await host.SendAsync(new CreateProductCommand("PEN", "Blue Pen", CostPrice: 6m, SalePrice: 10m, HsCode: "9608.1000",
            OpeningWarehouseId: warehouse, OpeningQuantity: 100m, OpeningUnitCost: 6m)));
        var ink = Ok(await host.SendAsync(new CreateProductCommand("INK", "Ink Bottle", CostPrice: 30m, SalePrice: 50m, HsCode: "3215.9000",
            OpeningWarehouseId: warehouse, OpeningQuantity: 40m, OpeningUnitCost: 30m)));
        return new GSeed(warehouse, customer, supplier, pen, ink);
    }

    /// <summary>An invoice on account (no payment mode) of 10 pens and 2 ink bottles (200.00), through the full invoice request.</summary>
    public async Task<SalesInvoiceDto> SellAsync(TestHost host, DateTime date, int penQty = 10, int inkQty = 2) =>
        Ok(await host.SendAsync(new CreateFullSalesInvoiceCommand(Customer, Warehouse,
            [new DocumentLineInput(Pen, penQty, 10m), new DocumentLineInput(Ink, inkQty, 50m)],
            InvoiceDate: date, DueDate: date.AddDays(30))));

    /// <summary>
    /// Returns the value of a successful result and otherwise throws with its error text, so a
    /// failed setup step stops the test at that step and shows the message.
    /// </summary>
    public static T Ok<T>(Lornelor.Application.Common.Result<T> result) =>
        result.IsSuccess ? result.Value : throw new InvalidOperationException(result.Error);
}
