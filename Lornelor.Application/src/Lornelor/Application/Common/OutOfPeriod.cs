namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// A save the operator has already confirmed outside the accounting period: inside an
/// <see cref="Allow"/> block the books-lock check does not ask again, so one confirmation covers
/// every nested save of that request (an import's rows, a document's own postings).
/// </summary>
public static class OutOfPeriod
{
    /// <summary>Per async flow, so one request's confirmation never reaches another's.</summary>
    private static readonly AsyncLocal<bool> Allowed = new();

    public static bool IsAllowed => Allowed.Value;

    /// <summary>Enters the confirmed block; disposing puts back what was there before, so nesting keeps an outer block.</summary>
    public static IDisposable Allow()
    {
        var before = Allowed.Value;
        Allowed.Value = true;
        return new Restore(before);
    }

    private sealed class Restore(bool before) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            Allowed.Value = before;
        }
    }
}
