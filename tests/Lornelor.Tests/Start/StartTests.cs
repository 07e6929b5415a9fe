/*
 * Checks the route catalog and the API start-up. The catalog must give each request one unique
 * path, every listed request must have a handler the dependency container can build, and every
 * request type must read back from JSON with each field filled. The last test starts the real web
 * app on a free local port with a temporary database, mail outbox and storage folder, then runs
 * sign-up by emailed code, sign-in, an authorised call, a validation error, token renewal and
 * sign-out over HTTP.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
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
        // The expected path shows how a request's name becomes its address under the versioned API
        // prefix.
        Assert.Equal("/api/v1/company/get-company-options", routes.Single(r => r.RequestType.Name == "GetCompanyOptionsQuery").Path);
        // Paths must be unique even ignoring case.
        Assert.Equal(routes.Count, routes.Select(r => r.Path.ToLowerInvariant()).Distinct().Count());
        // Requests kept off the server or served by their own endpoints must not appear in the
        // shared routes.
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
            // The response type is read from the request's IRequest<T> interface, which is needed
            // to build the handler type below.
            var response = route.RequestType.GetInterfaces()
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0];
            try
            {
                // GetService returns null for an unregistered handler and throws
                // InvalidOperationException when a dependency cannot be built; both are collected
                // so one run lists every failure.
                if (scope.ServiceProvider.GetService(typeof(IRequestHandler<,>).MakeGenericType(route.RequestType, response)) is null)
                    missing.Add(route.RequestType.Name + ": no handler");
            }
            catch (InvalidOperationException ex) { missing.Add(route.RequestType.Name + ": " + ex.Message); }
        }
        Assert.Empty(missing);
    }

    [Fact]
    public void Every_catalog_request_reads_from_json_with_every_field_filled()
    {
        // Web defaults give camelCase names; the reflection resolver lets GetTypeInfo describe any
        // type without source-generated metadata.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
        // Builds a sample JSON value for a type: objects with every property, arrays of one
        // element, empty dictionaries, "x" for strings and the default of value types, unwrapping
        // Nullable so nullables get a value rather than null. Past depth 5 object and list types
        // fall to the last branch and become null, which stops self-referencing types from
        // recursing forever.
        JsonNode? Filled(Type type, int depth) => json.GetTypeInfo(type) switch
        {
            { Kind: JsonTypeInfoKind.Object } info when depth < 5 =>
                new JsonObject(info.Properties.Select(p => KeyValuePair.Create(p.Name, Filled(p.PropertyType, depth + 1)))),
            { Kind: JsonTypeInfoKind.Enumerable } info when depth < 5 => new JsonArray(Filled(info.ElementType!, depth + 1)),
            { Kind: JsonTypeInfoKind.Dictionary } => new JsonObject(),
            _ => type == typeof(string) ? "x" : JsonSerializer.SerializeToNode(type.IsValueType ? Activator.CreateInstance(Nullable.GetUnderlyingType(type) ?? type) : null, type, json),
        };
        var unread = new List<string>();
        foreach (var route in RouteCatalog.Shared.Routes)
            try { JsonSerializer.Deserialize(Filled(route.RequestType, 0)!.ToJsonString(), route.RequestType, json); }
            catch (Exception ex) { unread.Add(route.RequestType.Name + ": " + ex.Message); }
        Assert.Empty(unread);
    }

    [Fact]
    public async Task Api_signs_in_serves_catalog_and_refuses_without_token()
    {
        // A fresh temporary folder keeps the database, outbox and storage apart from other runs.
        var folder = Directory.CreateTempSubdirectory("lornelor-api-").FullName;
        var builder = WebApplication.CreateBuilder();
        builder.Configuration["ConnectionStrings:Lornelor"] = $"Data Source={Path.Combine(folder, "api.db")}";
        builder.Configuration["Mail:Outbox"] = Path.Combine(folder, "outbox");
        builder.Configuration["Storage:Root"] = Path.Combine(folder, "data");
        // Port 0 lets the system pick a free port; app.Urls gives the bound address once the app
        // has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddLornelor(builder.Configuration);
        await using var app = builder.Build();
        // The database is created before the pipeline is set up and the app started.
        await app.Services.CreateDatabaseAsync();
        app.UseLornelorSession();
        app.MapLornelor();
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var companyPath = RouteCatalog.Shared.Routes.Single(r => r.RequestType.Name == "GetCompanyOptionsQuery").Path;
        // Without a token the catalog route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync(companyPath, new { })).StatusCode);

        const string email = "owner@example.com", password = "Secret#2024";
        (await http.PostAsJsonAsync(RouteCatalog.SignUpCodePath, new { email, name = "Owner" })).EnsureSuccessStatusCode();
        // The sign-up code is sent as a mail file in the outbox folder, and the first six-digit
        // number in it is taken as the code.
        var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "outbox")).Single());
        var code = System.Text.RegularExpressions.Regex.Match(mail, @"\b\d{6}\b").Value;
        (await http.PostAsJsonAsync(RouteCatalog.CreateShopPath, new
        {
            shopName = "Api Traders", ownerName = "Owner", username = "owner", password, email, emailCode = code,
        })).EnsureSuccessStatusCode();

        // Sign-in accepts the email as username; a wrong password gets 401.
        var wrong = await http.PostAsJsonAsync(RouteCatalog.SignInPath, new { username = email, password = "nope" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        var signIn = await http.PostAsJsonAsync(RouteCatalog.SignInPath, new { username = email, password });
        var token = (await signIn.Content.ReadFromJsonAsync<TokenResponse>())!;

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync(companyPath, new { })).StatusCode);
        // A customer with an empty name is refused with 400 and the validation message in the
        // error body.
        var unnamed = await http.PostAsJsonAsync(RouteCatalog.Shared.Routes.Single(r => r.RequestType.Name == "CreateCustomerCommand").Path, new { code = "C1", name = "" });
        Assert.Equal(HttpStatusCode.BadRequest, unnamed.StatusCode);
        Assert.Equal("Customer name is required.", (await unnamed.Content.ReadFromJsonAsync<ApiErrorResponse>())!.Error);

        var renewed = await http.PostAsJsonAsync(RouteCatalog.RenewPath, new RefreshTokenRequest(token.RefreshToken!));
        // Renewing with the refresh token issues a different access token.
        Assert.NotEqual(token.AccessToken, (await renewed.Content.ReadFromJsonAsync<TokenResponse>())!.AccessToken);

        (await http.PostAsync(RouteCatalog.SignOutPath, null)).EnsureSuccessStatusCode();
        // After sign-out the same bearer token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync(companyPath, new { })).StatusCode);
        await app.StopAsync();
    }
}
