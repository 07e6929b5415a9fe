/*
 * Checks plain and composite services from creation to deletion. Composites are built from child
 * services, and a child may carry its own price in the composite. Names must be unique after
 * trimming, and a composition that loops back is refused. A service still used as a child cannot
 * be deleted, so the composite goes first.
 */
using Lornelor.Application.Features.Services;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class ServicesTests
{
    [Fact]
    public async Task Services_and_composites_create_update_list_and_delete()
    {
        await using var host = new TestHost();
        // Only the sign-up is needed here, because services don't depend on the shop's warehouses
        // or items.
        await host.SignUpAsync();

        var fitting = Ok(await host.SendAsync(new CreateServiceCommand("Fitting", "On site", 500m)));
        var testing = Ok(await host.SendAsync(new CreateServiceCommand("Testing", null, 300m)));
        // Testing is added at 250, while fitting keeps its own 500, as the component prices below
        // show.
        var package = Ok(await host.SendAsync(new CreateServiceCommand("Install package", null, 750m,
            [new ServiceComponentInput(fitting), new ServiceComponentInput(testing, 250m)])));
        // " Fitting " matches "Fitting" once trimmed.
        Assert.Equal("A service with this name already exists.", (await host.SendAsync(new CreateServiceCommand(" Fitting "))).Error);
        // Fitting can't take in a bundle that holds it two levels down.
        var bundle = Ok(await host.SendAsync(new CreateServiceCommand("Bundle", null, 900m, [new ServiceComponentInput(package)])));
        // Making Bundle a child of Fitting would close the loop Fitting → Bundle → Install package
        // → Fitting.
        Assert.Equal("Circular service composition is not allowed.",
            (await host.SendAsync(new UpdateServiceCommand(fitting, "Fitting", "On site", 500m, true, [new ServiceComponentInput(bundle)]))).Error);
        Ok(await host.SendAsync(new DeleteServiceCommand(bundle)));

        var dto = Ok(await host.SendAsync(new GetServiceByIdQuery(package)));
        Assert.True(dto.IsComposite);
        Assert.Equal([500m, 250m], dto.Components.OrderBy(c => c.ChildServiceName).Select(c => c.UnitPrice));

        // The false makes Testing inactive, so the active-only list drops from 3 to 2.
        Ok(await host.SendAsync(new UpdateServiceCommand(testing, "Testing & tagging", "PAT", 350m, false)));
        Assert.Equal(3, Ok(await host.SendAsync(new GetServicesQuery())).Count);
        Assert.Equal(2, Ok(await host.SendAsync(new GetServicesQuery(ActiveOnly: true))).Count);

        // Fitting is still a child of Install package.
        Assert.StartsWith("This service is used as a child", (await host.SendAsync(new DeleteServiceCommand(fitting))).Error);
        Ok(await host.SendAsync(new DeleteServiceCommand(package)));
        // Fitting can be deleted only after the package that used it is gone.
        Ok(await host.SendAsync(new DeleteServiceCommand(fitting)));
        Assert.Equal("Service not found.", (await host.SendAsync(new GetServiceByIdQuery(fitting))).Error);
    }
}
