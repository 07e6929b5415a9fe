using System.Text.RegularExpressions;
using Lornelor.Api;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Shared.Contracts;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lornelor.Tests;

/// <summary>
/// The product as the start joins it (LornelorServices.AddLornelor) on its own SQLite file and
/// folders, with requests sent through MediatR as a signed-in caller, the way the API sends them.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("lornelor-test-").FullName;
    public ServiceProvider Services { get; }
    public TokenResponse? Session { get; private set; }

    public TestHost(Dictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Lornelor"] = $"Data Source={Path.Combine(Folder, "test.db")}",
            ["Storage:Root"] = Path.Combine(Folder, "data"),
            ["Mail:Outbox"] = Path.Combine(Folder, "outbox"),
            ["ObjectStorage:Root"] = Path.Combine(Folder, "objects"),
            ["AuthGateway:StandInStore"] = Path.Combine(Folder, "central-auth.json"),
        };
        foreach (var (k, v) in settings ?? []) values[k] = v;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddLornelor(configuration);
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        Services.CreateDatabaseAsync().GetAwaiter().GetResult();
    }

    /// <summary>Sends a request in a new scope, as the signed-in caller when there is one.</summary>
    public async Task<T> SendAsync<T>(IRequest<T> request)
    {
        await using var scope = Services.CreateAsyncScope();
        if (Session is not null)
        {
            var claims = scope.ServiceProvider.GetRequiredService<TokenService>().Read(Session.AccessToken, DateTime.UtcNow)!;
            if (!await Sessions.ResumeAsync(scope.ServiceProvider, claims, default))
                throw new InvalidOperationException("The test session has ended.");
        }
        return await scope.ServiceProvider.GetRequiredService<ISender>().Send(request);
    }

    /// <summary>Runs work in a scope of its own (to read what was stored).</summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = Services.CreateAsyncScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>The mail the outbox stand-in holds, newest last.</summary>
    public IReadOnlyList<string> Outbox() =>
        Directory.Exists(Path.Combine(Folder, "outbox"))
            ? Directory.GetFiles(Path.Combine(Folder, "outbox")).Order().Select(File.ReadAllText).ToList()
            : [];

    /// <summary>The first six-digit code in the newest mail to this address.</summary>
    public string CodeMailedTo(string email) =>
        Regex.Match(Outbox().Last(m => m.Contains($"To: {email}")), @"\b\d{6}\b").Value;

    /// <summary>A new business by the sign-up path (sign-up code by mail, then create-shop with no key:
    /// the trial), then signed in as its owner.</summary>
    public async Task<TokenResponse> SignUpAsync(string email = "owner@example.com", string password = "Secret#2024", string shop = "Test Traders")
    {
        var sent = await SendAsync(new SendSignUpCodeCommand(email, "Owner"));
        if (sent.IsFailure) throw new InvalidOperationException(sent.Error);
        var created = await SendAsync(new CreateShopCommand(null, shop, "Owner Name", "owner", password, Email: email, EmailCode: CodeMailedTo(email)));
        if (created.IsFailure) throw new InvalidOperationException(created.Error);
        return await SignInAsync(email, password);
    }

    public async Task<TokenResponse> SignInAsync(string username, string password)
    {
        Session = null;
        var login = await SendAsync(new LoginCommand(username, password));
        if (login.IsFailure) throw new InvalidOperationException(login.Error);
        return Session = await WithScopeAsync(sp => Sessions.OpenAsync(sp, login.Value, default));
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
