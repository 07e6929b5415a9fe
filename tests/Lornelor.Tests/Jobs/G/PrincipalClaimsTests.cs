/*
 * Takes principal claims through lodging, acceptance, settlement and rejection for the seeded
 * supplier. The pen is first linked to that supplier, so only the pen line's discount counts as
 * claimable. One claim is accepted and settled in two parts: once under a typed debit note number,
 * and once by a debit note against the supplier's account, which then shows on its statement.
 */
using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class PrincipalClaimsTests
{
    [Fact]
    public async Task Claims_are_lodged_accepted_settled_by_debit_note_or_rejected()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        // Links the pen to the supplier; the other arguments stay null.
        Assert.True((await host.SendAsync(new SetItemExtrasCommand(s.Pen, null, null, s.Supplier, null, null))).IsSuccess);
        GSeed.Ok(await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse,
            [new DocumentLineInput(s.Pen, 10, 10m, DiscountAmount: 7.5m), new DocumentLineInput(s.Ink, 1, 50m, DiscountAmount: 4m)],
            InvoiceDate: DateTime.Today)));
        var today = DateTime.Today;
        // Only the principal's own item's trade discount is claimable.
        Assert.Equal(7.5m, (await host.SendAsync(new GetClaimableSchemesQuery(s.Supplier, today.AddDays(-30), today))).Value);

        // An amount of 0 is refused.
        Assert.Equal("Enter the amount claimed.",
            (await host.SendAsync(new SavePrincipalClaimCommand(null, today, s.Supplier, PrincipalClaimKind.Scheme, null, null, 0m, null, null))).Error);
        var rebate = GSeed.Ok(await host.SendAsync(new SavePrincipalClaimCommand(null, today, s.Supplier, PrincipalClaimKind.Scheme,
            today.AddDays(-30), today, 500m, "NOV-SCH", "November scheme")));
        var damaged = GSeed.Ok(await host.SendAsync(new SavePrincipalClaimCommand(null, today, s.Supplier, PrincipalClaimKind.DamagedGoods,
            null, null, 120m, null, "Broken cartons")));

        // 600 is more than the 500 claimed.
        Assert.Equal("The accepted amount is more than 0 and up to the 500.00 claimed.",
            (await host.SendAsync(new SetPrincipalClaimStatusCommand(rebate, PrincipalClaimStatus.Accepted, 600m))).Error);
        Assert.True((await host.SendAsync(new SetPrincipalClaimStatusCommand(rebate, PrincipalClaimStatus.Accepted, 450m))).IsSuccess);
        // This 200 and the 250 that follows add up to the 450 accepted, leaving 0 outstanding.
        Assert.True((await host.SendAsync(new SetPrincipalClaimStatusCommand(rebate, PrincipalClaimStatus.Settled, 200m, DebitNoteNumber: "DN-OWN"))).IsSuccess);
        // AgainstAccount posts a debit note to the supplier's account, and its number is added to
        // DN-OWN after a comma and a space.
        var settle = await host.SendAsync(new SetPrincipalClaimStatusCommand(rebate, PrincipalClaimStatus.Settled, 250m, AgainstAccount: true));
        Assert.True(settle.IsSuccess, settle.Error);
        Assert.True((await host.SendAsync(new SetPrincipalClaimStatusCommand(damaged, PrincipalClaimStatus.Rejected))).IsSuccess);
        // Once rejected, the claim counts as answered and can no longer be removed.
        Assert.Equal("Only a claim not yet answered can be removed.",
            (await host.SendAsync(new SetPrincipalClaimStatusCommand(damaged, PrincipalClaimStatus.Lodged, Remove: true))).Error);

        var claims = (await host.SendAsync(new GetPrincipalClaimsQuery(s.Supplier))).Value;
        var done = claims.Single(c => c.Id == rebate);
        Assert.Equal(("Settled", 450m, 450m, 0m), (done.StatusText, done.AcceptedAmount, done.SettledAmount, done.Outstanding));
        Assert.StartsWith("DN-OWN, ", done.DebitNoteNumber);
        Assert.Equal("Rejected", claims.Single(c => c.Id == damaged).StatusText);
        // Neither claim is open: one is settled and one rejected.
        Assert.Empty((await host.SendAsync(new GetPrincipalClaimsQuery(OpenOnly: true))).Value);

        // The debit note made against the principal's account shows on its statement.
        var line = (await host.SendAsync(new GetSupplierStatementQuery(s.Supplier))).Value.Single();
        // The statement's single line is the 250 debit, numbered with the second part of the
        // stored debit note text.
        Assert.Equal((250m, done.DebitNoteNumber!.Split(", ")[1]), (line.Debit, line.DocumentNumber));
    }
}
