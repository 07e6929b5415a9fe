using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Fbr;
using Lornelor.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lornelor.Stubs;

public static class StubServices
{
    /// <summary>Registers the stand-ins for the outside servers (README, "Stand-ins").</summary>
    public static IServiceCollection AddStubs(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ILornelorMailer, OutboxMailer>();
        services.AddSingleton<ILornelorDownloadLink, ConfiguredDownloadLink>();
        services.AddSingleton<IObjectStorage, LocalObjectStorage>();
        services.AddSingleton<IAuthGateway, CentralAuthStandIn>();
        services.AddSingleton<LicenseServerStandIn>();
        services.AddSingleton<ILicenseAccounts>(sp => sp.GetRequiredService<LicenseServerStandIn>());
        services.AddSingleton<ILicenseAllowlistSource>(sp => sp.GetRequiredService<LicenseServerStandIn>());
        services.AddSingleton<FbrStandInTable>();
        services.AddScoped<IFbrInvoiceService, FbrInvoiceStandIn>();
        services.AddSingleton<IFbrHsUnits, FbrHsUnitsStandIn>();
        services.AddSingleton<IAiChatClient, AiChatStandIn>();
        return services;
    }
}
