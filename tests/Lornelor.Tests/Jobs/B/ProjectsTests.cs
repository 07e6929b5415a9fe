using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ProjectsTests
{
    [Fact]
    public async Task A_project_opens_its_cost_centre_and_reports_the_lines_tagged_to_it()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var id = await Ok(host.SendAsync(new SaveProjectCommand(null, "P-1", "Shop fit-out", null, 5000m, 2000m, Day, null, ProjectStatus.Active, null)));
        Assert.Contains("there already", await Refused(host.SendAsync(new SaveProjectCommand(null, "P-1", "Again", null, 0m, 0m, null, null, ProjectStatus.Planned, null))));
        Assert.Contains("below zero", await Refused(host.SendAsync(new SaveProjectCommand(null, "P-2", "Bad", null, -1m, 0m, null, null, ProjectStatus.Planned, null))));

        var centre = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single().CostCentreId;
        await JournalAsync(host, Day, "Fit-out",
            new("6101099", 1500m, 0m, null, centre), new("4101002", 0m, 4000m, null, centre), Dr("1101001", 2500m));

        await Ok(host.SendAsync(new SaveProjectCommand(id, "P-1", "Shop fit-out", null, 5000m, 2000m, Day, null, ProjectStatus.Completed, "done")));
        var project = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single();
        Assert.Equal((ProjectStatus.Completed, 4000m, 1500m, 2500m, 75m), (project.Status, project.Income, project.Costs, project.Profit, project.BudgetUsedPercent));

        Assert.StartsWith("No sales invoice", (await host.SendAsync(new LinkProjectDocumentCommand(id, "Sales invoice", "INV-404"))).Error);
        Assert.Equal("Project not found.", (await host.SendAsync(new LinkProjectDocumentCommand(Guid.NewGuid(), "Sales invoice", "INV-1"))).Error);
    }
}
