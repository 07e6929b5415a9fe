using System.Text.Json;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Routing;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Exceptions;
using Lornelor.Infrastructure.Services;
using Lornelor.Shared.Contracts;
using MediatR;

namespace Lornelor.Api;

/// <summary>Every catalogue request served as POST JSON, the fixed sign-in addresses and the anonymous ones.</summary>
public static class Endpoints
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Addresses that are served without a token.</summary>
    public static readonly HashSet<string> Open = new(StringComparer.OrdinalIgnoreCase)
        { RouteCatalog.SignInPath, RouteCatalog.RenewPath };

    public static void MapLornelor(this WebApplication app)
    {
        foreach (var route in RouteCatalog.Shared.Routes)
            app.MapPost(route.Path, (HttpContext http, ISender sender) => SendAsync(http, sender, route.RequestType));

        var requestTypes = typeof(Result).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false })
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
        foreach (var (name, path) in RouteCatalog.Anonymous)
            if (requestTypes.TryGetValue(name, out var type))
            {
                Open.Add(path);
                app.MapPost(path, (HttpContext http, ISender sender) => SendAsync(http, sender, type));
            }

        app.MapPost(RouteCatalog.SignInPath, async (HttpContext http, ISender sender) =>
        {
            var login = await ReadAsync(http, typeof(LoginCommand));
            if (login is null) return Error(400, "Send the username and password.");
            var result = await sender.Send((LoginCommand)login, http.RequestAborted);
            if (result.IsFailure) return Error(401, result.Error!);
            return Results.Ok(await Sessions.OpenAsync(http.RequestServices, result.Value, http.RequestAborted));
        });
        app.MapPost(RouteCatalog.RenewPath, async (HttpContext http) =>
        {
            var request = await http.Request.ReadFromJsonAsync<RefreshTokenRequest>(Json, http.RequestAborted);
            var renewed = request is null ? null : await Sessions.RenewAsync(http.RequestServices, request.RefreshToken, http.RequestAborted);
            return renewed is null ? Error(401, "Your sign-in has ended. Please sign in again.") : Results.Ok(renewed);
        });
        app.MapPost(RouteCatalog.SignOutPath, async (HttpContext http, ISender sender, CurrentUserService user) =>
        {
            await sender.Send(new LogoutCommand(user.UserId!.Value), http.RequestAborted);
            await Sessions.EndAsync(http.RequestServices, http.RequestAborted);
            return Results.NoContent();
        });
        app.MapPost(RouteCatalog.SwitchBusinessPath, async (HttpContext http) =>
        {
            var request = await http.Request.ReadFromJsonAsync<SwitchBusinessRequest>(Json, http.RequestAborted);
            var switched = request is null ? null : await Sessions.SwitchAsync(http.RequestServices, request.BusinessId, http.RequestAborted);
            return switched is null || switched.IsFailure ? Error(403, switched?.Error ?? Sessions.NoAccess) : Results.Ok(switched.Value);
        });
    }

    /// <summary>Fills the caller from the bearer token and the device headers; refuses a request without a valid token.</summary>
    public static void UseLornelorSession(this WebApplication app) => app.Use(async (http, next) =>
    {
        var device = http.RequestServices.GetRequiredService<DeviceService>();
        if (http.Request.Headers["X-Device-Id"].FirstOrDefault() is { Length: > 0 } id) device.DeviceId = id;
        if (http.Request.Headers["X-Device-Name"].FirstOrDefault() is { Length: > 0 } name) device.DeviceName = name;
        if (http.Request.Headers["X-App-Version"].FirstOrDefault() is { Length: > 0 } version) device.AppVersion = version;
        if (!http.Request.Path.StartsWithSegments("/api") || Open.Contains(http.Request.Path.Value ?? ""))
        {
            await next(http);
            return;
        }
        var header = http.Request.Headers.Authorization.FirstOrDefault();
        var token = header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        var claims = http.RequestServices.GetRequiredService<TokenService>().Read(token, DateTime.UtcNow);
        if (claims is null || !await Sessions.ResumeAsync(http.RequestServices, claims, http.RequestAborted))
        {
            await Error(401, "Please sign in.").ExecuteAsync(http);
            return;
        }
        await next(http);
    });

    static async Task<object?> ReadAsync(HttpContext http, Type type)
    {
        using var reader = new StreamReader(http.Request.Body);
        var body = await reader.ReadToEndAsync(http.RequestAborted);
        return JsonSerializer.Deserialize(string.IsNullOrWhiteSpace(body) ? "{}" : body, type, Json);
    }

    /// <summary>Body -> request -> MediatR -> JSON: a success's value, a failed Result as ApiErrorResponse.</summary>
    static async Task<IResult> SendAsync(HttpContext http, ISender sender, Type requestType)
    {
        object? request;
        try { request = await ReadAsync(http, requestType); }
        catch (JsonException ex) { return Error(400, "The request body isn't valid JSON for this request: " + ex.Message); }
        if (request is null) return Error(400, "Send the request as JSON.");
        try
        {
            var response = await sender.Send(request, http.RequestAborted);
            if (response is Result { IsFailure: true } failed) return Error(400, failed.Error!);
            if (response is Result result)
            {
                var valueProperty = response.GetType().GetProperty("Value");
                var value = valueProperty?.GetValue(response);
                if (valueProperty is null) return Results.Ok(new { result.IsSuccess });
                if (value is null) return Results.Text("null", "application/json");
                return response.GetType().GetProperty("IsCreated")?.GetValue(response) is true
                    ? Results.Json(value, Json, statusCode: 201) : Results.Json(value, Json);
            }
            return Results.Json(response, Json);
        }
        catch (ValidationException ex) { return Results.Json(new ApiErrorResponse(ex.Message, ex.Errors), Json, statusCode: 400); }
        catch (ConfirmationRequiredException ex) { return Results.Json(new { error = ex.Message, code = ex.Code, title = ex.Title }, Json, statusCode: 409); }
        catch (DomainException ex) { return Error(400, ex.Message); }
        catch (ArgumentException ex) { return Error(400, ex.Message.Replace($" (Parameter '{ex.ParamName}')", "")); }
        catch (UnauthorizedAccessException ex) { return Error(403, ex.Message); }
    }

    static IResult Error(int status, string message) => Results.Json(new ApiErrorResponse(message), Json, statusCode: status);
}
