namespace Lornelor.Application.Common.Routing;

using System.Text;
using MediatR;

public sealed record ApiRoute(string Method, string Path, Type RequestType);

/// <summary>
/// The single place that decides which URL a request lives at. Discovered from
/// the request types themselves, so adding a use case puts its route here
/// automatically and every caller picks that up.
///
/// The address is derived, never listed: "DeleteCompanyCommand" in
/// Features.Company becomes POST /api/v1/company/delete-company.
/// The feature folder is the area and should normally already read as one.
/// </summary>
public sealed class RouteCatalog
{
    /// <summary>
    /// The use cases that have no face on the server, and the reason each is kept
    /// off the API surface.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotOnServer =
        new Dictionary<string, string>
        {
            ["UpdateIncomeTaxAtlCommand"] = "The server keeps FBR's income-tax ATL list up to date for every business.",
            ["RegisterUserCommand"]       = "Businesses are created with an LORNELOR license key.",
            ["SetupCompanyCommand"]       = "Businesses are created with an LORNELOR license key.",
        };

    /// <summary>
    /// Served outside the catalog, under their own fixed addresses.
    /// </summary>
    public static readonly IReadOnlySet<string> ServedSeparately = new HashSet<string>
    {
        "LoginCommand",
        "CreateShopCommand",
        "RequestPasswordResetCommand",
        "ResetForgottenPasswordCommand",
        "SendSignUpCodeCommand",
        "AcceptInvitationByCodeCommand",
    };

    /// <summary>The single shared catalog, for runtime callers.</summary>
    public static RouteCatalog Shared { get; } = new();

    public RouteCatalog()
    {
        // Only concrete classes that implement the generic IRequest<> are routed.
        var requestInterface = typeof(IRequest<>);

        var types = new List<ApiRoute>();
        // Scans the whole assembly that holds Result, so any request type defined there gets a
        // route unless it is excluded below.
        foreach (var type in typeof(Result).Assembly.GetTypes())
        {
            if (type is not { IsClass: true, IsAbstract: false })
                continue;

            if (!type.GetInterfaces().Any(i => i.IsGenericType &&
                                               i.GetGenericTypeDefinition() == requestInterface))
            {
                continue;
            }
            // Never raised on the server, or served under its own fixed address.
            if (NotOnServer.ContainsKey(type.Name) || ServedSeparately.Contains(type.Name))
                continue;

            // Every route uses POST. A type outside a Features namespace lands under
            // /api/v1/misc/.
            types.Add(new ApiRoute("POST", $"/api/v1/{Area(type)}/{Name(type)}", type));
        }

        // Two use cases may never share an address. Where a duplicate appears,
        // the later one gets the full kebab name of its type instead.
        var seen = new Dictionary<string, ApiRoute>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<ApiRoute>();
        // Sorting by path puts duplicates next to each other. Among equal paths, OrderBy keeps
        // reflection order, and that order decides which one keeps the short name.
        foreach (var route in types.OrderBy(r => r.Path, StringComparer.Ordinal))
        {
            if (seen.TryAdd(route.Path, route))
                unique.Add(route);
            else
                unique.Add(route with { Path = $"/api/v1/{Area(route.RequestType)}/{Kebab(route.RequestType.Name)}" });
        }

        Routes = unique;
    }

    public IReadOnlyList<ApiRoute> Routes { get; }

    /// <summary>
    /// The moments before a session exists, which have no token to travel with,
    /// mapped from the request type's name to its address.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Anonymous =
        new Dictionary<string, string>
        {
            ["CreateShopCommand"]             = "/api/v1/auth/create-shop",
            ["RequestPasswordResetCommand"]   = "/api/v1/auth/forgot-password",
            ["ResetForgottenPasswordCommand"] = "/api/v1/auth/reset-password",
            ["SendSignUpCodeCommand"]         = "/api/v1/auth/sign-up-code",
            ["AcceptInvitationByCodeCommand"] = "/api/v1/auth/invitation-code",
        };

    Dictionary<Type, string>? _byType;
    /// <summary>
    /// Built on first call from Routes. Excluded types return null. Concurrent first calls may each
    /// build the dictionary, with identical contents.
    /// </summary>
    public string? PathFor(Type requestType) => (_byType ??= Routes.ToDictionary(r => r.RequestType, r => r.Path)).GetValueOrDefault(requestType);

    /// <summary>
    /// Fixed addresses for requests kept out of the scan; Anonymous repeats some of them by type
    /// name.
    /// </summary>
    public const string SignInPath                 = "/api/v1/auth/login";
    public const string RenewPath                  = "/api/v1/auth/refresh";
    public const string SignOutPath                = "/api/v1/auth/sign-out";
    public const string SwitchBusinessPath         = "/api/v1/auth/switch";
    public const string CreateShopPath             = "/api/v1/auth/create-shop";
    public const string ForgotPasswordPath         = "/api/v1/auth/forgot-password";
    public const string ResetPasswordPath          = "/api/v1/auth/reset-password";
    public const string SignUpCodePath             = "/api/v1/auth/sign-up-code";
    public const string InvitationCodePath         = "/api/v1/auth/invitation-code";

    /// <summary>"ListUsersQuery" in Features.Users -> users/list-users.</summary>
    static string Area(Type type)
    {
        var ns = type.Namespace ?? "";
        // "Lornelor.Application.Features.Company.Commands" gives "company". Only the first segment
        // after Features counts.
        var index = ns.IndexOf(".Features.", StringComparison.Ordinal);
        if (index < 0) return "misc";

        var feature = ns[(index + ".Features.".Length)..];
        var dot = feature.IndexOf('.');
        return Kebab(dot < 0 ? feature : feature[..dot]);
    }

    static string Name(Type type)
    {
        var name = type.Name;
        // Only one suffix is removed, and only with this exact casing.
        if (name.EndsWith("Command", StringComparison.Ordinal)) name = name[..^"Command".Length];
        else if (name.EndsWith("Query", StringComparison.Ordinal)) name = name[..^"Query".Length];
        return Kebab(name);
    }

    /// <summary>CreateCustomerRating -> create-customer-rating, StockInOut -> stock-in-out.</summary>
    static string Kebab(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                // Hyphenate at a word start, not inside an acronym (StockInOut -> stock-in-out).
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                    sb.Append('-');
                sb.Append(char.ToLowerInvariant(c));
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
