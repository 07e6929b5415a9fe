namespace Lornelor.Application.Features.Purchases;

internal static class ImportGdWork
{
    internal sealed record Context(
        IReadOnlyList<decimal> ExtraLineCost,
        IReadOnlyList<Common.Interfaces.JournalLineRequest> ExtraJournalLines);

    private sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>
    /// AsyncLocal keeps values per async flow, so concurrent requests never see each other's flag
    /// or extras.
    /// </summary>
    private static readonly AsyncLocal<Context?> Current = new();

    private static readonly AsyncLocal<bool> Running = new();

    public static Context? Extras => Current.Value;

    public static bool IsRunning => Running.Value;

    // Dispose hamesha pehle wali state restore karta hai (using must!). Running hamesha arm hota hai,
    // extras null ho tab bhi.
    public static IDisposable Run(Context? extras = null)
    {
        // Capturing both prior values lets a nested Run restore the outer scope's state on dispose
        // instead of clearing it.
        var beforeExtras = Current.Value;
        var beforeRunning = Running.Value;
        Current.Value = extras;
        Running.Value = true;
        return new Restore(() => { Current.Value = beforeExtras; Running.Value = beforeRunning; });
    }
}
