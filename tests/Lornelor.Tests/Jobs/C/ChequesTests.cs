/*
 * Runs post-dated cheques through their states with the register commands. A receivable cheque
 * from a customer is saved, cleared into a bank account and then bounced, and a payable cheque to
 * a supplier is cancelled while it is still pending. Clearing posts a receipt voucher and bouncing
 * cancels it, so the bank balance is checked after each step.
 */
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Cheques;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>Post-dated cheques — save, clear through a voucher, bounce, cancel.</summary>
public class ChequesTests
{
    [Fact]
    public async Task Cheques_save_clear_bounce_and_cancel()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // This is the bank account the cheques are drawn against and cleared into.
        var bank = (await host.SendAsync(new AddBankAccountCommand("HBL Current A/C"))).Value.Id;
        var customer = (await host.SendAsync(new CreateCustomerCommand("C-1", "Lahore Stores"))).Value;
        var supplier = (await host.SendAsync(new CreateSupplierCommand("S-1", "Karachi Traders"))).Value;
        var due = DateTime.Today.AddDays(10);

        // An amount of 0 is refused.
        Assert.Equal("Type the amount.", (await host.SendAsync(new SaveChequeCommand(null, ChequeDirection.Receivable,
            customer, "000451", "UBL", due, 0m, bank, null))).Error);
        // A receivable cheque for 25,000 from the customer, due in ten days.
        var received = await host.SendAsync(new SaveChequeCommand(null, ChequeDirection.Receivable, customer, "000451", "UBL", due, 25_000m, bank, "June"));
        Assert.True(received.IsSuccess, received.Error);
        // The same number with a leading space is still refused as a duplicate.
        Assert.EndsWith("is already in the register.", (await host.SendAsync(new SaveChequeCommand(null, ChequeDirection.Receivable,
            customer, " 000451", "UBL", due, 25_000m, bank, null))).Error);
        // Saving with an id that matches no cheque fails.
        Assert.Equal("Cheque not found.", (await host.SendAsync(new SaveChequeCommand(Guid.NewGuid(), ChequeDirection.Receivable,
            customer, "000452", "UBL", due, 1_000m, bank, null))).Error);
        var issued = await host.SendAsync(new SaveChequeCommand(null, ChequeDirection.Payable, supplier, "900100", "HBL", due, 8_000m, bank, null));
        Assert.True(issued.IsSuccess, issued.Error);

        var pending = (await host.SendAsync(new GetChequesQuery(PendingOnly: true))).Value;
        // Both saved cheques are pending.
        Assert.Equal(2, pending.Count);
        // The cheque is due ten days from today.
        Assert.Equal(10, pending.Single(c => c.Id == received.Value).DaysToGo(DateTime.Today));

        // Clearing posts a receipt voucher into the bank.
        var cleared = await host.SendAsync(new ClearChequeCommand(received.Value, DateTime.Today, bank));
        Assert.True(cleared.IsSuccess, cleared.Error);
        Assert.StartsWith("RV", cleared.Value);
        // The bank now holds the 25,000.
        Assert.Equal(25_000m, (await host.SendAsync(new GetCashBankBalanceOnQuery(bank, DateTime.Today))).Value.Balance);
        var row = (await host.SendAsync(new GetChequesQuery(ChequeDirection.Receivable))).Value.Single();
        // The register row records the cleared status and the voucher number that clearing
        // returned.
        Assert.Equal((ChequeStatus.Cleared, cleared.Value), (row.Status, row.VoucherNumber));
        // A cheque can't be cleared twice.
        Assert.EndsWith("already.", (await host.SendAsync(new ClearChequeCommand(received.Value, DateTime.Today, bank))).Error);

        // Bouncing the cleared cheque cancels its voucher: the bank is back to nothing.
        var bounced = await host.SendAsync(new BounceChequeCommand(received.Value, DateTime.Today, "Insufficient funds"));
        Assert.True(bounced.IsSuccess, bounced.Error);
        Assert.Equal(0m, (await host.SendAsync(new GetCashBankBalanceOnQuery(bank, DateTime.Today))).Value.Balance);
        // The voucher that clearing posted is now marked cancelled.
        Assert.True((await host.SendAsync(new GetVoucherByIdQuery(row.VoucherId!.Value))).Value.IsCancelled);
        Assert.Equal(ChequeStatus.Bounced, (await host.SendAsync(new GetChequesQuery(ChequeDirection.Receivable))).Value.Single().Status);

        // A pending cheque is cancelled without touching the books; a bounced one can't be.
        Assert.True((await host.SendAsync(new CancelChequeCommand(issued.Value, "Paid in cash instead"))).IsSuccess);
        Assert.Equal(ChequeStatus.Cancelled, (await host.SendAsync(new GetChequesQuery(ChequeDirection.Payable))).Value.Single().Status);
        // Cancelling the bounced cheque fails.
        Assert.True((await host.SendAsync(new CancelChequeCommand(received.Value, null))).IsFailure);
        // One cheque has bounced and the other is cancelled, so none is pending.
        Assert.Empty((await host.SendAsync(new GetChequesQuery(PendingOnly: true))).Value);
    }
}
