/*
 * Checks the purchase register and the analyses by supplier, by product and by supplier-product
 * cross against two bills. The first, three days back, is 10 bottles at 30 and 20 pens at 6 (420);
 * the second, today, is 50 pens at 5 (250).
 */
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Reporting;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class PurchaseReportsTests
{
    [Fact]
    public async Task Purchase_register_and_analyses_total_the_bills_behind_them()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var today = DateTime.Today;
        var first = GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier,
            [new DocumentLineInput(s.Ink, 10, 30m), new DocumentLineInput(s.Pen, 20, 6m)], Date: today.AddDays(-3), SupplierBillNumber: "KM-11", WarehouseId: s.Warehouse)));
        GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier,
            [new DocumentLineInput(s.Pen, 50, 5m)], Date: today, SupplierBillNumber: "KM-12", WarehouseId: s.Warehouse)));

        var register = (await host.SendAsync(new GetPurchaseRegisterQuery())).Value;
        // Ordered by date so the older bill comes first.
        Assert.Equal(new[] { ("KM-11", 420m), ("KM-12", 250m) }, register.OrderBy(r => r.Date).Select(r => (r.SupplierBillNumber, r.Total)));
        Assert.Single((await host.SendAsync(new GetPurchaseRegisterQuery(FromDate: today))).Value);

        var bySupplier = (await host.SendAsync(new GetPurchasesBySupplierQuery())).Value.Single();
        // Two bills for 420 + 250 = 670.
        Assert.Equal(("S1", 2, 670m), (bySupplier.Code, bySupplier.BillCount, bySupplier.NetPurchases));
        var byProduct = (await host.SendAsync(new GetPurchasesByProductQuery())).Value.OrderBy(r => r.ProductCode);
        // Pens: 20 + 50 = 70 bought for 120 + 250 = 370.
        Assert.Equal(new[] { ("INK", 10m, 300m), ("PEN", 70m, 370m) }, byProduct.Select(r => (r.ProductCode, r.QuantityBought, r.Purchases)));

        var cross = (await host.SendAsync(new GetPurchaseCrossQuery(s.Supplier, null))).Value.OrderBy(r => r.Code).ToList();
        // The pen's LastRate is the 5 of the latest bill, not the 6 of the earlier one.
        Assert.Equal(new[] { ("INK", 10m, 300m, 30m), ("PEN", 70m, 370m, 5m) }, cross.Select(r => (r.Code, r.Quantity, r.Value, r.LastRate)));
        // The first bill's SubTotal matches its total of 420.
        Assert.Equal(420m, register.Single(r => r.InvoiceId == first.Id).SubTotal);
    }
}
