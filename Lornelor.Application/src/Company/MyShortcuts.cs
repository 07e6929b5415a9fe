namespace Lornelor.Application.Features.Company;

using System.Text.Json;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

/// <summary>One user's own keyboard-shortcut assignments, or the choice of following the business's.</summary>
/// <param name="FollowBusiness">Whether the keyboard is left as the business has it.</param>
/// <param name="Keys">Screen → its key (<c>Alt + C</c>, <c>Ctrl + Shift + K</c>…).</param>
public sealed record MyShortcutsDto(
    bool FollowBusiness,
    IReadOnlyDictionary<string, string> Keys);

/// <summary>The signed-in user's shortcut preferences.</summary>
/// <remarks>
/// Per user: it is keyed by who you are, in the settings store (<see cref="ISettingsService" />).
/// </remarks>
public sealed record GetMyShortcutsQuery : IRequest<Result<MyShortcutsDto>>;

/// <summary>Replaces the signed-in user's shortcut preferences.</summary>
public sealed record SaveMyShortcutsCommand(bool FollowBusiness, IReadOnlyDictionary<string, string> Keys)
    : IRequest<Result>;

/// <summary>The persisted shape of a user's own shortcut preferences.</summary>
internal static class MyShortcutsStore
{
    /// <summary>Where one user's preferences live.</summary>
    /// <remarks>
    /// By id when one is known, by name when not.
    /// </remarks>
    public static string KeyFor(ICurrentUserService user)
    {
        // The id takes priority over the name, so a user who saved preferences by name and later
        // has an id reads a different entry. The handlers refuse a caller with no id and a blank
        // name, so the name is usable whenever it is used here.
        return "Shortcuts.User." + (user.UserId?.ToString() ?? user.Username);
    }

    /// <param name="FollowBusiness">Follow the business's choice instead of keeping their own.</param>
    /// <param name="Keys">Screen → its key; null when following the business.</param>
    public sealed record Stored(bool FollowBusiness, Dictionary<string, string> Keys);
}

/// <summary>Reads the signed-in user's own shortcut preferences.</summary>
public sealed class GetMyShortcutsQueryHandler : IRequestHandler<GetMyShortcutsQuery, Result<MyShortcutsDto>>
{
    private ISettingsService settings;
    private ICurrentUserService currentUser;

    /// <summary>Initializes a new instance.</summary>
    public GetMyShortcutsQueryHandler(ISettingsService settings, ICurrentUserService currentUser)
    {
        this.settings = settings;
        this.currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<Result<MyShortcutsDto>> Handle(GetMyShortcutsQuery request, CancellationToken ct)
    {
        // Signed in means the same two things KeyFor falls back between: an id, or a non-blank
        // name.
        bool signedIn = currentUser.UserId is not null || !string.IsNullOrWhiteSpace(currentUser.Username);
        if (!signedIn)
        {
            return Result.Failure<MyShortcutsDto>("Sign in first.");
        }

        // A null default means a user with nothing stored is treated as following the business.
        MyShortcutsStore.Stored? stored = await settings.GetAsync<MyShortcutsStore.Stored>(
            MyShortcutsStore.KeyFor(currentUser), null, ct);

        // FOLLOW, by default: nothing stored yet means following the business.
        if (stored is null || stored.FollowBusiness || stored.Keys is null)
        {
            // Stored preferences with null keys also count as following the business. Keys is
            // always an empty dictionary here, never null.
            return Result.Success(
                new MyShortcutsDto(FollowBusiness: true, Keys: new Dictionary<string, string>()));
        }

        return Result.Success(
            new MyShortcutsDto(FollowBusiness: false, Keys: stored.Keys));
    }
}

/// <summary>Replaces the signed-in user's shortcut preferences.</summary>
public sealed class SaveMyShortcutsCommandHandler : IRequestHandler<SaveMyShortcutsCommand, Result>
{
    private ISettingsService settings;
    private ICurrentUserService currentUser;

    /// <summary>Initializes a new instance.</summary>
    public SaveMyShortcutsCommandHandler(ISettingsService settings, ICurrentUserService currentUser)
    {
        this.settings = settings;
        this.currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<Result> Handle(SaveMyShortcutsCommand request, CancellationToken ct)
    {
        bool signedIn = currentUser.UserId is not null || !string.IsNullOrWhiteSpace(currentUser.Username);
        if (!signedIn)
        {
            return Result.Failure("Sign in first.");
        }

        // Drop what is blank, keep the first entry per screen, and one key may not be on two screens.
        Dictionary<string, string>? chosen = request.FollowBusiness
            ? null
            : (request.Keys ?? new Dictionary<string, string>())
                .Where((KeyValuePair<string, string> k) => !string.IsNullOrWhiteSpace(k.Key) && !string.IsNullOrWhiteSpace(k.Value))
                .GroupBy(k => k.Key.Trim(), k => k.Value.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Values are compared ignoring case but only trimmed at the ends. So " alt + c " and "Alt
        // + C" on two screens are refused, while "Alt+C" and "Alt + C" pass as different keys.
        // Screen names differing only by case have already collapsed to the first entry, under
        // that entry's spelling. When following the business, chosen is null and this check is
        // skipped.
        IGrouping<string, string>? duplicated = chosen?.Values
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicated is not null)
        {
            return Result.Failure($"The key {duplicated.Key} is on more than one screen.");
        }

        // The whole preference set replaces what was stored. Following the business stores null
        // keys, which the reader maps to following. Own shortcuts whose entries were all blank are
        // saved as an empty set with FollowBusiness false, and read back as own shortcuts with no
        // keys.
        await settings.SetAsync(
            MyShortcutsStore.KeyFor(currentUser),
            JsonSerializer.Serialize(new MyShortcutsStore.Stored(request.FollowBusiness, chosen)),
            "Shortcuts",
            ct);

        return Result.Success();
    }
}
