using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lornelor.Update.Core;

/// <summary>
/// Which bucket a copy of LORNELOR updates from. This is a property of the BUILD, so
/// a test build does not pull production files, and a release build does not
/// pull test files.
/// </summary>
public sealed record ReleaseLine(
    string Name,
    string PublicBucket,
    string PublicBaseUrl)
{
    /// <summary>Test build.</summary>
    public static readonly ReleaseLine Test = new(
        Name: "test",
        PublicBucket: "lornelor-public",
        PublicBaseUrl: "https://test-files.example/");

    /// <summary>Production build.</summary>
    public static readonly ReleaseLine Production = new(
        Name: "production",
        PublicBucket: "lornelor-public-prod",
        PublicBaseUrl: "https://files.example/");

    /// <summary>
    /// A line left out of this list can never be picked by LORNELOR_LINE, the assembly metadata or
    /// Accepts, because Find searches only here.
    /// </summary>
    public static IReadOnlyList<ReleaseLine> All { get; } = [Test, Production];

    /// <summary>The line this build ships with.</summary>
    /// <remarks>
    /// Resolution order:
    ///   1. LORNELOR_LINE — set in the environment, for scripts and tests.
    ///   2. The LornelorReleaseLine assembly metadata — compiled in at build time.
    ///   3. Test — so a raw `dotnet run` can never touch production.
    /// </remarks>
    public static ReleaseLine Current { get; } =
        Find(System.Environment.GetEnvironmentVariable("LORNELOR_LINE"))
        ?? Find(typeof(ReleaseLine).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "LornelorReleaseLine")?.Value)
        ?? Test;

    /// <summary>
    /// Trimmed and case-insensitive, so " Production " matches. Null, empty or unknown names give
    /// null, which lets Current fall through to its next source.
    /// </summary>
    public static ReleaseLine? Find(string? name) =>
        All.FirstOrDefault(l =>
            string.Equals(l.Name, name?.Trim(), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>True for the production build.</summary>
    public bool IsProduction => this == Production;

    /// <summary>
    /// False when no public base URL is set for this line.
    /// </summary>
    public bool IsReady => !string.IsNullOrWhiteSpace(PublicBaseUrl);

    /// <summary>True when a build that belongs to this line should apply the line's manifest.</summary>
    public bool Accepts(string? line)
    {
        // A recorded line that Find does not know gives null, so no line accepts it.
        if (!string.IsNullOrWhiteSpace(line))
            return Find(line) == this;
        // No line recorded: a build from before the line existed. Treat it as
        // the test build it was.
        return this == Test;
    }
}
