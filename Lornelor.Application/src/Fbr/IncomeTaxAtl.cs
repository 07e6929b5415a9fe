using MediatR;

using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

// The list is a local index over FBR's file: each NTN and CNIC becomes one long key per taxpayer.

/// <summary>What the screen shows about the income tax ATL: the list on this device and the check against FBR's.</summary>
public sealed record IncomeTaxAtlInfo(
    DateTime? ListDate,
    int Count,
    DateTime? CheckedOn,
    string Status,
    bool IsUpdating,
    DateTime? ListUpdatedAt = null)
{
    /// <summary>When the list was last brought up to date on this device.</summary>
    public DateTime? ListUpdatedAt { get; init; } = ListUpdatedAt;

    /// <summary>The list's age on its own: "18 Jul 2026, 09:14 pm", "18 Jul 2026", or "not yet".</summary>
    public string UpdatedText => ListUpdatedAt is { } u ? $"{u:dd MMM yyyy, hh:mm tt}"
        : ListDate is { } date ? $"{date:dd MMM yyyy}" : "not yet";

    /// <summary>
    /// A list that loaded with zero entries counts as no list, so Summary shows the first-download
    /// text and IsDue reports a check as due.
    /// </summary>
    public bool HasList => Count > 0;

    /// <summary>The list's age and the last check, for the card behind the button.</summary>
    public string Summary => HasList
        ? $"List of {ListDate:dd MMM yyyy} · {Count:N0} taxpayers{(CheckedOn is { } c ? $" · checked {c:dd MMM, hh:mm tt}" : "")}{(IsUpdating ? " · getting a newer list…" : "")}"
        : IsUpdating ? "Downloading FBR's income tax ATL for the first time…"
        : "No income tax ATL yet. Press Update now (about 200 MB from FBR).";
}

/// <summary>Whether the list is due for a check against FBR.</summary>
public static class IncomeTaxAtlSchedule
{
    /// <summary>The gap between checks.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(2);

    /// <summary>True when there is no list, nothing has been checked yet, or the last check is CheckEvery old. A clock set back wins, so a bad one-off time can't freeze checks.</summary>
    public static bool IsDue(DateTime? lastChecked, DateTime now, bool hasList)
        => !hasList || lastChecked is not { } t || now - t >= CheckEvery || t > now;
}

/// <summary>A CNIC or NTN as typed, made into the one number the list is keyed by.</summary>
public static class IncomeTaxAtlKey
{
    /// <summary>
    /// NTN keys run from 100,000,000,000,000 up to 100,078,364,164,095 (36^7 − 1 added), which fits
    /// a long and cannot meet a CNIC key.
    /// </summary>
    private const long NtnBase = 100_000_000_000_000L; // above any 13-digit CNIC, so one key space holds both

    /// <summary>True and the key when <paramref name="raw"/> is a CNIC (13 digits) or an NTN (7 letters/digits read base 36, an eighth character ignored) once dashes and spaces are dropped. Nothing else becomes a key.</summary>
    public static bool TryEncode(string? raw, out long key)
    {
        // Every false return leaves key at 0.
        key = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Any character that isn't a letter or digit is dropped, not just dashes and spaces, and
        // lowercase letters count the same as uppercase.
        var chars = raw.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray();
        if (chars.Length == 13 && chars.All(char.IsDigit)) { key = long.Parse(new string(chars)); return true; }
        // Only the first seven characters are read, so "1234567" and "1234567-8" give the same
        // key.
        if (chars.Length is not 7 and not 8) return false;
        long v = 0;
        for (var i = 0; i < 7; i++)
        {
            var c = chars[i];
            // For example, "000000A" reads as 10, giving the key 100,000,000,000,010.
            var d = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
            // Letters and digits outside ASCII pass the filter above but land outside 0–35 here,
            // so the number is turned away.
            if (d is < 0 or >= 36) return false;
            v = v * 36 + d;
        }
        key = NtnBase + v;
        return true;
    }
}

/// <summary>Part of MediatR flow which is checking whether a NTN, CNIC is in the income tax ATL.</summary>
/// <param name="Numbers">NTNs or CNICs, with or without dashes.</param>
public sealed record CheckIncomeTaxAtlQuery(IReadOnlyList<string> Numbers) : IRequest<Result<IncomeTaxAtlResult>>;

/// <summary>One lookup answer: the number, whether it is on the list, and the list's state.</summary>
public sealed record IncomeTaxAtlResult(
    string Number,
    bool? OnList,
    IncomeTaxAtlInfo Info,
    IReadOnlyList<string>? Checked = null)
{
    /// <summary>The answer as text ("Income tax ATL: not on list").</summary>
    public string Text => OnList switch { true => "Income tax ATL: Active", false => "Income tax ATL: not on list", _ => "Income tax ATL: unknown" };
}

/// <summary>Reads the on-device income tax ATL (see <see cref="IIncomeTaxAtl"/>) for the screen.</summary>
public sealed class CheckIncomeTaxAtlQueryHandler(IIncomeTaxAtl atl) : IRequestHandler<CheckIncomeTaxAtlQuery, Result<IncomeTaxAtlResult>>
{
    public Task<Result<IncomeTaxAtlResult>> Handle(CheckIncomeTaxAtlQuery request, CancellationToken cancellationToken)
    {
        // Numbers are deduplicated by key while keeping the first form typed, so "1234567" and
        // "1234567-8" are looked up once.
        var keys = (request.Numbers ?? [])
            .Select(n => (n ?? "").Trim())
            .Where(n => IncomeTaxAtlKey.TryEncode(n, out _))
            .DistinctBy(n => { IncomeTaxAtlKey.TryEncode(n, out var k); return k; })
            .ToList();
        if (keys.Count == 0)
        {
            // The error repeats every non-blank entry as typed, including any that did encode.
            var typed = string.Join(", ", (request.Numbers ?? []).Where(n => !string.IsNullOrWhiteSpace(n)));
            return Task.FromResult(Result.Failure<IncomeTaxAtlResult>(typed.Length == 0
                 ? "No NTN, CNIC or STRN to look up."
                 : $"\"{typed}\" isn't an NTN (7 digits) or CNIC (13 digits)."));
        }
        // Active as soon as one number is on the list; unknown when the list can't answer.
        bool? all = false;
        foreach (var k in keys)
        {
            bool? on = atl.Contains(k);
            // A null answer ends the loop, so numbers after it are never tried and the result is
            // unknown.
            if (on is null) return Task.FromResult(Result.Success(new IncomeTaxAtlResult(keys[0], null, atl.Info, keys)));
            if (on == true) return Task.FromResult(Result.Success(new IncomeTaxAtlResult(k, true, atl.Info, keys)));
        }
        // This is reached only when every number answered false.
        return Task.FromResult(Result.Success(new IncomeTaxAtlResult(keys[0], all, atl.Info, keys)));
    }
}

/// <summary>The list's age on its own, without checking FBR.</summary>
public sealed record GetIncomeTaxAtlInfoQuery : IRequest<Result<IncomeTaxAtlInfo>>;

/// <summary>Reads the on-device income tax ATL for the screen.</summary>
public sealed class GetIncomeTaxAtlInfoQueryHandler(IIncomeTaxAtl atl) : IRequestHandler<GetIncomeTaxAtlInfoQuery, Result<IncomeTaxAtlInfo>>
{
    public Task<Result<IncomeTaxAtlInfo>> Handle(GetIncomeTaxAtlInfoQuery request, CancellationToken cancellationToken)
        => Task.FromResult(Result.Success(atl.Info));
}

/// <summary>Part of MediatR flow which brings the on-device income tax ATL up to date from FBR.</summary>
/// <param name="Force">Download the list even though on-device and FBR's look the same.</param>
public sealed record UpdateIncomeTaxAtlCommand(bool Force = false) : IRequest<Result<string>>;

/// <summary>
/// Starts the update in the background and replies at once: nobody is waiting on the
/// screen for a ~200 MB download.
/// </summary>
public sealed class UpdateIncomeTaxAtlCommandHandler(IIncomeTaxAtl atl) : IRequestHandler<UpdateIncomeTaxAtlCommand, Result<string>>
{
    public Task<Result<string>> Handle(UpdateIncomeTaxAtlCommand request, CancellationToken cancellationToken)
    {
        // Pressing again during a download only returns a message and starts nothing new.
        if (atl.Info.IsUpdating)
            return Task.FromResult(Result.Success("Already getting FBR's list."));
        // The request's token is not passed, so the download keeps running after this reply is
        // sent.
        _ = Task.Run(() => atl.UpdateAsync(request.Force, CancellationToken.None));
        return Task.FromResult(Result.Success("Getting FBR's latest income tax ATL in the background (about 200 MB). Keep working; it takes a few minutes."));
    }
}
