using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lornelor.Api;
using Lornelor.Application.Common.Routing;
using Lornelor.Shared.Contracts;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Start;

public class StartTests
{
    [Fact]
    public void Catalog_gives_each_request_one_derived_address()
    {
        var routes = RouteCatalog.Shared.Routes;
        Assert.Equal("/api/v1/company/get-company-options", routes.Single(r => r.RequestType.Name == "GetCompanyOptionsQuery").Path);
        Assert.Equal(routes.Count, routes.Select(r => r.Path.ToLowerInvariant()).Distinct().Count());
        Assert.DoesNotContain(routes, r => RouteCatalog.NotOnServer.ContainsKey(r.RequestType.Name)
                                           || RouteCatalog.ServedSeparately.Contains(r.RequestType.Name));
    }

    [Fact]
    public async Task Every_catalog_request_has_a_handler_the_start_can_build()
    {
        await using var host = new TestHost();
        await using var scope = host.Services.CreateAsyncScope();
        var missing = new List<string>();
        foreach (var route in RouteCatalog.Shared.Routes)
        {
            var response = route.RequestType.GetInterfaces()
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0];
            try
            {
                if (scope.ServiceProvider.GetService(typeof(IRequestHandler<,>).MakeGenericType(route.RequestType, response)) is null)
                    missing.Add(route.RequestType.Name + ": no handler");
            }
            catch (InvalidOperationException ex) { missing.Add(route.RequestType.Name + ": " + ex.Message); }
        }
        Assert.Empty(missing);
    }

    [Fact]
    public async Task Api_signs_in_serves_catalog_and_refuses_without_token()
    {
        var folder = Directory.CreateTempSubdirectory("lornelor-api-").FullName;
        var builder = WebApplication.CreateBuilder();
        builder.Configuration["ConnectionStrings:Lornelor"] = $"Data Source={Path.Combine(folder, "api.db")}";
        builder.Configuration["Mail:Outbox"] = Path.Combine(folder, "outbox");
        builder.Configuration["Storage:Root"] = Path.Combine(folder, "data");
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddLornelor(builder.Configuration);
        await using var app = builder.Build();
        await app.Services.CreateDatabaseAsync();
        app.UseLornelorSession();
        app.MapLornelor();
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var companyPath = RouteCatalog.Shared.Routes.Single(r => r.RequestType.Name == "GetCompanyOptionsQuery").Path;
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync(companyPath, new { })).StatusCode);

        const string email = "owner@example.com", password = "Secret#2024";
        (await http.PostAsJsonAsync(RouteCatalog.SignUpCodePath, new { email, name = "Owner" })).EnsureSuccessStatusCode();
        var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "outbox")).Single());
        var code = System.Text.RegularExpressions.Regex.Match(mail, @"\b\d{6}\b").Value;
        (await http.PostAsJsonAsync(RouteCatalog.CreateShopPath, new
        {
            shopName = "Api Traders", ownerName = "Owner", username = "owner", password, email, emailCode = code,
        })).EnsureSuccessStatusCode();

        var wrong = await http.PostAsJsonAsync(RouteCatalog.SignInPath, new { username = email, password = "nope" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        var signIn = await http.PostAsJsonAsync(RouteCatalog.SignInPath, new { username = email, password });
        var token = (await signIn.Content.ReadFromJsonAsync<TokenResponse>())!;

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync(companyPath, new { })).StatusCode);

        var renewed = await http.PostAsJsonAsync(RouteCatalog.RenewPath, new RefreshTokenRequest(token.RefreshToken!));
        Assert.NotEqual(token.AccessToken, (await renewed.Content.ReadFromJsonAsync<TokenResponse>())!.AccessToken);

        (await http.PostAsync(RouteCatalog.SignOutPath, null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync(companyPath, new { })).StatusCode);
        await app.StopAsync();
    }
}
