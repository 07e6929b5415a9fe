namespace Lornelor.Application.Features.Auth;

/// <summary>
/// What LORNELOR thinks an email address looks like.
///
/// Deliberately not perfect: the standard address grammar (RFC 5322) allows
/// things no-one types, like quoted strings and comments. What LORNELOR needs is
/// just to know the address has an '@', a part before it, and a part after,
/// so the code has somewhere to go. Then it lets the mail server decide: it is
/// the thing that really knows.
/// </summary>
public static class EmailAddresses
{
    /// <summary> The address as it will be stored and compared: trimmed and lower-cased. </summary>
    public static string Normalize(string email)
    {
        // Null is read as empty, which fails the length check, so null in gives null out.
        // Lower-casing ignores culture, so an address compares the same on every machine.
        var value = (email ?? "").Trim().ToLowerInvariant();
        if (value.Length is < 6 or > 256 ||
            value.Any(char.IsWhiteSpace))
        {
            return null;
        }

        var at = value.IndexOf('@');
        if (at <= 0 || at != value.LastIndexOf('@'))
        {
            return null;
        }

        var domain = value[(at + 1)..];
        // For "x.io" the dot is at 1 of 4 and passes. "x.c" is refused because the part after the
        // last dot needs two characters, and ".com" is refused because the domain cannot start
        // with the dot.
        var dot = domain.LastIndexOf('.');
        // "name@com" is not an address anyone can be sent to.
        if (dot <= 0 || dot >= domain.Length - 2)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Whether what someone typed is meant to be an email address rather than
    /// a username.
    /// </summary>
    public static bool LooksLikeEmail(string typed) => (typed ?? "").Contains('@');
}
