namespace Lornelor.Application.Common;

/// <summary>
/// A request whose success changes the figures on the dashboard; the stats of the current
/// company are marked stale after it succeeds.
/// </summary>
public interface IAffectsDashboardStats;

/// <summary>
/// A request whose writes are kept only when it succeeds as a whole: run inside
/// <see cref="Interfaces.IApplicationDbContext.AllOrNothingAsync{T}"/>, a failed result undoes
/// every row it wrote.
/// </summary>
public interface IAllOrNothing;

/// <summary>A write that does not queue behind the business's other saves (sign-in, sign-out).</summary>
public interface IRunsOutsideSaveGate;

/// <summary>
/// A request that words its own line in the activity register, instead of the line
/// <see cref="Behaviors.AuditTrailRules.Describe"/> would make from its properties.
/// </summary>
public interface ILogActivity
{
    /// <summary>The line's text; <paramref name="value"/> is what the request answered, as text (null when nothing).</summary>
    string Description(string? value);
}
