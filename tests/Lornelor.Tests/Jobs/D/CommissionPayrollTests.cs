/*
 * Follows commission from the sales commission statement onto a payroll run. An employee with
 * payroll settings is mapped as salesman to the customer, and one invoice earns 5% commission.
 * ApplyCommissionToPayrollCommand writes that commission to a draft run as a single commission pay
 * item. Applying again replaces the item, and once the run is posted further applies are refused.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Payroll;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class CommissionPayrollTests
{
    [Fact]
    public async Task Commission_from_the_statement_goes_onto_a_draft_payroll_run_once_per_salesman()
    {
        await using var shop = await OpenAsync();
        var bilal = Ok(await shop.Send(new CreateEmployeeCommand("E-01", "Bilal Khan", "Salesman", 40_000m)));
        Ok(await shop.Send(new SaveEmployeePayrollCommand(bilal, "Bilal Khan", "Salesman", 40_000m, 0m, null, new DateTime(2020, 1, 1),
            IncomeTaxApplies: false, EobiApplies: false, null, 0m, 0m)));
        Ok(await shop.Send(new SaveCommissionSettingsCommand(new SalesCommissionOptions
        {
            Salesmen = [new SalesmanRule(bilal, "Bilal Khan", 5, false)], CustomerSalesman = new() { [shop.Customer] = bilal },
        })));
        Ok(await shop.Send(shop.Invoice()));
        var commission = Assert.Single(Ok(await shop.Send(new GetCommissionStatementQuery(DateTime.Today)))).Commission;
        // 5% of the 2000 invoice is 100.
        Assert.Equal(100m, commission);

        // The run is created for the first of the current month, and the posted-run error message
        // prints that month.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var runId = Ok(await shop.Send(new CreatePayrollRunCommand(month)));
        // Two lines for one salesman are summed and rounded to whole rupees; someone not on the run is passed over.
        Assert.Equal(1, Ok(await shop.Send(new ApplyCommissionToPayrollCommand(runId,
            [new(bilal, commission - 40.4m), new(bilal, 40m), new(Guid.NewGuid(), 999m)]))));
        var line = Ok(await shop.Send(new GetPayrollRunQuery(runId))).Lines.Single(l => l.EmployeeId == bilal);
        // The commission sits under the handler's fixed CommissionItemId, so the test can find it,
        // and a later apply can replace it.
        var item = Assert.Single(line.Input.Items, i => i.ItemId == ApplyCommissionToPayrollCommandHandler.CommissionItemId);
        Assert.Equal(("Commission / Incentive", 100m), (item.Name, item.Amount));
        // Gross is the 40,000 salary plus the 100 commission.
        Assert.Equal(40_100m, line.GrossPay);

        // Applying again replaces the figure rather than adding to it.
        Ok(await shop.Send(new ApplyCommissionToPayrollCommand(runId, [new(bilal, 150m)])));
        var run = Ok(await shop.Send(new GetPayrollRunQuery(runId)));
        // The gross is 40,000 + 150, not 40,250, and exactly one commission item remains.
        Assert.Equal(40_150m, run.Lines.Single(l => l.EmployeeId == bilal).GrossPay);
        Assert.Single(run.Lines.Single(l => l.EmployeeId == bilal).Input.Items, i => i.ItemId == ApplyCommissionToPayrollCommandHandler.CommissionItemId);

        // Once posted (salaries paid from the bank, funded first) the run takes no more commission.
        Ok(await shop.Send(new CreateManualJournalCommand(DateTime.Today, "Capital",
            [new JournalLineRequest("1102001", 50_000m, 0m), new JournalLineRequest("3101001", 0m, 50_000m)])));
        // Posting succeeds once the capital journal has put 50,000 into 1102001.
        Assert.Equal(PayrollRunStatus.Posted, Ok(await shop.Send(new PostPayrollRunCommand(runId, DateTime.Today))).Status);
        // A posted run refuses commission, and the message names the month.
        Assert.Equal($"The payroll for {month:MMMM yyyy} is posted; cancel it first to change it.",
            (await shop.Send(new ApplyCommissionToPayrollCommand(runId, [new(bilal, 10m)]))).Error);
    }
}
