/*
 * Covers the employee register and its pay structure: a duplicate code, the pay item catalogue,
 * standing pay items on an employee, deactivation, and a sheet import that both adds and updates.
 * The steps build on each other. The final reads check the combined result, including that the
 * refused import saved nothing.
 */
using Lornelor.Application.Features.Payroll;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class EmployeesTests
{
    [Fact]
    public async Task Employees_and_pay_structure()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);

        // A code already used is refused.
        var twice = await host.SendAsync(new CreateEmployeeCommand("E-01", "Someone", "Clerk", 1m));
        // E-01 already belongs to Ali, as the import below shows by updating him through that
        // code.
        Assert.Contains("already exists", twice.Error);

        // The company's items: the defaults, then a saved catalogue with a new item.
        var items = Ok(await host.SendAsync(new GetPayItemsQuery()));
        Assert.Contains(items, i => i.Id == PayItems.UnpaidLeaveId);
        var tiffin = new PayItem { Name = "Tiffin", Kind = PayItemKind.Allowance, AffectsTax = true };
        var fine = new PayItem { Name = "Fine", Kind = PayItemKind.Deduction, AffectsTax = false };
        // Two items with the same name are refused even though their Ids differ, so duplicates are
        // judged by name.
        Assert.Contains("twice", (await host.SendAsync(new SavePayItemsCommand([tiffin, tiffin with { Id = Guid.NewGuid() }]))).Error);
        Ok(await host.SendAsync(new SavePayItemsCommand([tiffin, fine])));
        items = Ok(await host.SendAsync(new GetPayItemsQuery()));
        // Saving replaces the catalogue: the other defaults are gone, but Unpaid Leave is kept and
        // listed after the saved items.
        Assert.Equal(["Tiffin", "Fine", "Unpaid Leave"], items.Select(i => i.Name));

        // Standing amounts on an employee: allowances raise the monthly salary, deductions don't.
        Ok(await host.SendAsync(Payroll(staff.Ali, "Ali Khan", 60_000m, 5_000m, new DateTime(2020, 1, 1),
            [new EmployeePayItem(tiffin.Id, 2_000m), new EmployeePayItem(fine.Id, 500m)])));
        // A negative basic salary is refused.
        Assert.False((await host.SendAsync(Payroll(staff.Ali, "Ali Khan", -1m, 0m, DateTime.Today))).IsSuccess);

        // Deactivate one, then a sheet adds one and updates another.
        Ok(await host.SendAsync(new SetEmployeeActiveCommand(staff.Sara, false, new DateTime(2024, 5, 31), "Resigned")));
        // Row E-03 is new. Row e-01 matches Ali's E-01 despite the case, and its null cells leave
        // his other fields as they were.
        var sheet = await host.SendAsync(new ImportEmployeesCommand([
            new EmployeeSheetRow(2, "E-03", "Bilal Ahmed", "Driver", null, new DateTime(2023, 2, 1), 40_000m, null, null, null, null),
            new EmployeeSheetRow(3, "e-01", "Ali Khan", "Senior Clerk", null, null, null, null, null, null, null)]));
        // One employee added and one updated.
        Assert.Equal(new EmployeesImported(1, 1), Ok(sheet));
        // X and x count as the same code, so the whole sheet is refused. The count of 3 below
        // shows none of its rows was saved.
        Assert.False((await host.SendAsync(new ImportEmployeesCommand([
            new EmployeeSheetRow(2, "X", "A", null, null, null, 1m, null, null, null, null),
            new EmployeeSheetRow(3, "x", "B", null, null, null, 1m, null, null, null, null)]))).IsSuccess);

        var all = Ok(await host.SendAsync(new GetEmployeesQuery()));
        // Inactive employees are included unless IncludeInactive is false, as the count of 2 below
        // shows.
        Assert.Equal(3, all.Count);
        var ali = all.Single(e => e.Id == staff.Ali);
        Assert.Equal("Senior Clerk", ali.Designation);
        Assert.Equal(2_000m, ali.StandingAllowances);
        Assert.Equal(500m, ali.StandingDeductions);
        // 67,000 = 60,000 basic + 5,000 + 2,000 Tiffin. The 500 Fine is not subtracted, and the
        // import's null salary left these amounts as set.
        Assert.Equal(67_000m, ali.MonthlySalary);
        var sara = all.Single(e => e.Id == staff.Sara);
        Assert.False(sara.IsActive);
        Assert.Equal("Resigned", sara.InactiveReason);
        Assert.Equal(2, Ok(await host.SendAsync(new GetEmployeesQuery(IncludeInactive: false))).Count);
        Assert.Equal(40_000m, await staff.Read(db => db.Employees.Where(e => e.Code == "E-03").Select(e => e.BasicSalary).SingleAsync()));
    }
}
