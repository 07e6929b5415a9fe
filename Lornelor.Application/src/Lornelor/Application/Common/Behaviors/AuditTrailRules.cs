using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Rules for the activity register: which requests leave a line, and how each one is named,
/// classified, described and serialised.
/// </summary>
public static partial class AuditTrailRules
{
    /// <summary>
    /// Bodies longer than this are replaced by a small object that keeps the length and only the
    /// first 3800 characters.
    /// </summary>
    public const int MaxValuesLength = 4000;

    /// <summary>
    /// The writes that must not each leave a line in the register: notification read-state,
    /// draft autosaves, scheduled processing, sign-in and sign-out, and keep-alive pings.
    /// </summary>
    [GeneratedRegex(
        "^(MarkNotificationsRead|Update\\w*Draft|ProcessDue\\w*|Login|Logout|Heartbeat\\w*|Ping\\w*)(Command)?$")]
    private static partial Regex SkippedPattern();
    /// <summary>
    /// Matched against the bare type name, with or without the Command suffix, so "Login" and
    /// "LoginCommand" are both skipped.
    /// </summary>
    private static readonly Regex Skipped = SkippedPattern();

    /// <summary>Key names never copied and never shown.</summary>
    [GeneratedRegex("password|passwd|token|secret|apikey|api_key|licensekey|privatekey|signingkey|\\bkey$|^key|pin$|otp|credential|smtppass",
        RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveName();

    /// <summary>
    /// Reads never leave a line. Only the type name is tested, so the namespace has no effect.
    /// </summary>
    public static bool Records(Type type) => !RequestKinds.IsRead(type) && !Skipped.IsMatch(type.Name);

    public static string EntityName(Type type)
    {
        var name = type.Name;
        // "DeleteBinWithItemsCommand" gives "DeleteBinWithItems". The suffix test is
        // case-sensitive.
        if (name.EndsWith("Command", StringComparison.Ordinal)) name = name[..^"Command".Length];
        return Clip(name, 100);
    }

    /// <summary>
    /// The namespace segment after <c>Features</c>: <c>…Application.Features.Accounting.Account</c>
    /// gives <c>Accounting</c>; anything else is <c>General</c>.
    /// </summary>
    public static string Module(Type type)
    {
        var parts = (type.Namespace ?? "").Split('.');
        var at = Array.IndexOf(parts, "Features");
        // A namespace that ends in "Features" has no segment after it and gives General.
        return Clip(at >= 0 && at + 1 < parts.Length ? parts[at + 1] : "General",
                    100);
    }

    /// <summary>
    /// Destructive verbs before everything else — <c>DeleteBinWithItemsCommand</c> is a deletion,
    /// not a save. Anything it does not recognise is an update.
    /// </summary>
    public static AuditAction ActionOf(Type type)
    {
        var n = type.Name;
        // Only the leading word is tested, case-sensitively, and the first matching line wins.
        if (Any(n, "Delete", "Remove", "Cancel", "Void", "Discard", "Purge", "Bounce")) return AuditAction.Deleted;
        if (Any(n, "Export", "Download")) return AuditAction.Exported;
        if (Any(n, "Print")) return AuditAction.Printed;
        if (Any(n, "Backup")) return AuditAction.BackedUp;
        if (Any(n, "Restore")) return AuditAction.Restored;
        if (Any(n, "AssignShopRole", "SetUserActive", "SaveShopRole", "Grant", "Revoke")) return AuditAction.AccessChanged;
        if (Any(n, "Create", "Add", "Post", "Record", "Import", "Run", "Register", "Process",
                    "Convert", "Pay", "Send", "Schedule", "Setup", "Link")) return AuditAction.Created;
        return AuditAction.Updated;
    }

    /// <summary>
    /// Prefix match, so "Paying…" counts as "Pay" just as "PayInvoice" does.
    /// </summary>
    internal static bool Any(string n, params string[] words) =>
        words.Any(w => n.StartsWith(w, StringComparison.Ordinal));

    /// <summary>
    /// A short phrase for the action, read from up to four of the request's own properties:
    /// labels, non-zero amounts, dates and the sizes of lists.
    /// Falls back to the entity name when the request carries nothing recognisable.
    /// </summary>
    public static string Describe(object request, object? value)
    {
        var first = Words(EntityName(request.GetType()));
        var parts = new List<string>();
        foreach (var p in request.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Stops after four parts. Sensitive names are skipped so their values never reach the
            // phrase. Indexers are skipped because reading them needs arguments.
            if (parts.Count >= 4 || SensitiveName().IsMatch(p.Name) || p.GetIndexParameters().Length > 0) continue;
            // A getter that throws leaves out that property rather than failing the save.
            object? v; try { v = p.GetValue(request); } catch { continue; }

            switch (v)
            {
                case string s:
                    // Blank strings, strings over 80 characters and names that are not labels are
                    // left out.
                    if (string.IsNullOrWhiteSpace(s) || s.Length > 80 || !IsLabel(p.Name)) continue;
                    parts.Add($"{Words(p.Name).ToLowerInvariant()} {s.Trim()}");
                    break;
                // Zero amounts are omitted. N2 formats with the current culture.
                case decimal d when d != 0 && IsAmount(p.Name):
                    parts.Add($"{Words(p.Name).ToLowerInvariant()} {d:N2}");
                    break;
                // A set DateTime? unboxes to DateTime, so nullable dates match too.
                case DateTime when p.Name.EndsWith("Date", StringComparison.Ordinal) || p.Name is "AsOf" or "Date":
                    parts.Add($"{Words(p.Name).ToLowerInvariant()} {((DateTime)v):dd MMM yyyy}");
                    break;
                case ICollection c when v is not string && c.Count > 0:
                    parts.Add($"{c.Count} {Words(p.Name).ToLowerInvariant()}");
                    break;
            }
        }
        // "Delete bin with items: name Shelf A, 3 items". With nothing found, just "Delete bin
        // with items".
        return Clip(parts.Count == 0 ? first : first + ": " + string.Join(", ", parts), 1000);
    }

    private static bool IsLabel(string name) => name is "Name" or "Code" or "Title" or "Number" or "Reference"
        or "Purpose" or "Username" or "ShopName" or "Description"
        || name.EndsWith("Name", StringComparison.Ordinal) || name.EndsWith("Number", StringComparison.Ordinal)
        || name.EndsWith("Code", StringComparison.Ordinal) || name.EndsWith("Reason", StringComparison.Ordinal);

    private static bool IsAmount(string name) => name.Contains("Amount", StringComparison.Ordinal)
        || name.Contains("Price", StringComparison.Ordinal) || name.Contains("Quantity", StringComparison.Ordinal)
        || name.Contains("Total", StringComparison.Ordinal);

    /// <summary>
    /// "DeleteBinWithItems" → "Delete bin with items".
    /// </summary>
    public static string Words(string name)
    {
        // A space goes before each capital that follows a lowercase letter or digit, so a capital
        // run like "VAT" stays joined. An empty or blank name comes back unchanged.
        var w = WordBreak().Replace(name, " $1").Trim();
        return w.Length == 0 ? name : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant();
    }

    [GeneratedRegex("(?<=[a-z0-9])([A-Z])")]
    private static partial Regex WordBreak();

    private static string Clip(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>
    /// A graph deeper than 16 levels throws, and Values turns that into null. A repeated reference
    /// is written as null instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        MaxDepth = 16,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
    };

    /// <summary>
    /// JSON of the request, with sensitive keys removed and long strings shortened. A body over
    /// <see cref="MaxValuesLength"/> keeps only its opening, and a body that cannot be
    /// serialised gives <c>null</c> rather than failing the save.
    /// </summary>
    public static string? Values(object request)
    {
        try
        {
            // Serialised by its runtime type, so the properties of the concrete request are
            // included.
            var node = JsonSerializer.SerializeToNode(request, request.GetType(), Options);
            Clean(node);
            var json = node?.ToJsonString(Options);
            // A request with nothing left after cleaning gives null rather than "{}".
            if (json is null or "{}" or "null") return null;
            return json.Length <= MaxValuesLength ? json
                : new JsonObject { ["cutShort"] = true, ["length"] = json.Length, ["start"] = json[..3800] }
                    .ToJsonString(Options);
        }
        catch
        {
            // Any serialisation failure gives null so the save still goes ahead.
            return null;
        }
    }

    private static void Clean(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                // The keys are copied first because removing or replacing entries while
                // enumerating the object would throw.
                foreach (var key in o.Select(kv => kv.Key).ToList())
                {
                    // Sensitive keys are removed at every depth, including inside arrays.
                    if (SensitiveName().IsMatch(key)) { o.Remove(key); continue; }
                    var child = o[key];
                    // A 1200-character string becomes "(1200 characters)". Shorter strings are
                    // kept as they are.
                    if (child is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 300)
                        o[key] = $"({s.Length} characters)";
                    else
                        Clean(child);
                }
                break;
            case JsonArray a:
                foreach (var item in a) Clean(item);
                break;
        }
    }
}
