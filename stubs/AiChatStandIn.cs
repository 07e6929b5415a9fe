// Stand-in for the AI model behind IAiChatClient. A plain reader, not a language model: it takes the
// customer and item lists and the sentence out of the user prompt, finds the customer, each item and
// its quantity (and a price when one is stated) in the sentence, and answers JSON in the shape of the
// schema it is given.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Stubs;

public sealed class AiChatStandIn : IAiChatClient
{
    sealed record Row(string Code, string Name);

    sealed record Line(string ItemCode, decimal Quantity, decimal? UnitPrice);

    static readonly Dictionary<string, decimal> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
        ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["dozen"] = 12,
    };

    public bool IsSetUp => true;

    public Task<Result<string>> CompleteJsonAsync(string systemPrompt, string userPrompt,
        IReadOnlyDictionary<string, JsonElement> schema, CancellationToken cancellationToken)
    {
        var customers = Section(userPrompt, "Customers");
        var items = Section(userPrompt, "Items");
        var sentence = Regex.Match(userPrompt, @"^Sentence:\s*(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } m
            ? m.Groups[1].Value.Trim()
            : userPrompt.Trim();
        if (sentence.Length == 0)
            return Task.FromResult(Result.Failure<string>("The prompt holds no sentence to read."));

        var (customer, rest) = FindCustomer(sentence, customers);
        var unread = new List<string>();
        var lines = new List<Line>();
        foreach (var part in Regex.Split(rest, @",|;|\+|&|\band\b|\bplus\b", RegexOptions.IgnoreCase))
        {
            var text = part.Trim();
            if (text.Length == 0) continue;
            decimal? price = null;
            var priced = Regex.Match(text, @"(?:@|\bat\b|\bRs\.?|\bPKR\b)\s*(?:Rs\.?\s*)?(\d+(?:\.\d+)?)(?:\s*(?:each|per\s+\w+|/-))?", RegexOptions.IgnoreCase);
            if (priced.Success)
            {
                price = decimal.Parse(priced.Groups[1].Value, CultureInfo.InvariantCulture);
                text = text.Remove(priced.Index, priced.Length).Trim();
            }
            var item = Best(text, items);
            if (item is null)
            {
                if (Regex.IsMatch(text, @"\p{L}")) unread.Add(text);
                continue;
            }
            lines.Add(new Line(item.Code, Quantity(text, item), price));
        }

        var facts = new Dictionary<string, object?>
        {
            ["customer"] = customer,
            ["lines"] = lines,
            ["note"] = unread.Count == 0 ? "" : "Not understood: " + string.Join("; ", unread) + ".",
        };
        var answer = Fill(JsonSerializer.SerializeToElement(schema), facts, null);
        return Task.FromResult(Result.Success(answer?.ToJsonString() ?? "{}"));
    }

    /// <summary>The "code | name | …" rows under the heading that starts with <paramref name="heading"/>.</summary>
    static List<Row> Section(string prompt, string heading)
    {
        var rows = new List<Row>();
        var inside = false;
        foreach (var raw in prompt.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith(heading, StringComparison.OrdinalIgnoreCase) && line.EndsWith(':')) { inside = true; continue; }
            if (!inside) continue;
            if (line.Length == 0 || !line.Contains('|')) break;
            var cells = line.Split('|').Select(c => c.Trim()).ToArray();
            rows.Add(new Row(cells[0], cells.Length > 1 ? cells[1] : cells[0]));
        }
        return rows;
    }

    /// <summary>
    /// The customer named in the sentence (longest name or code found whole), else the words after the
    /// last "for"/"to" that carry no number; and the sentence with that part taken out.
    /// </summary>
    static (string Customer, string Remainder) FindCustomer(string sentence, List<Row> customers)
    {
        var found = customers
            .SelectMany(c => new[] { (c, Text: c.Name), (c, Text: c.Code) })
            .Where(x => x.Text.Length > 0)
            .Select(x => (x.c, Match: Regex.Match(sentence, @"(?:\b(?:for|to)\s+)?\b" + Regex.Escape(x.Text) + @"\b", RegexOptions.IgnoreCase)))
            .Where(x => x.Match.Success)
            .OrderByDescending(x => x.Match.Length)
            .FirstOrDefault();
        if (found.c is not null)
            return (found.c.Code, sentence.Remove(found.Match.Index, found.Match.Length));

        var tail = Regex.Match(sentence, @"\b(?:for|to)\s+([^\d,;]+)$", RegexOptions.IgnoreCase);
        return tail.Success && !Regex.IsMatch(tail.Groups[1].Value, @"^\s*(?:Rs|PKR)\b", RegexOptions.IgnoreCase)
            ? (tail.Groups[1].Value.Trim().TrimEnd('.'), sentence[..tail.Index])
            : ("", sentence);
    }

    /// <summary>The item this part of the sentence names: its code, its whole name, or most of its words.</summary>
    static Row? Best(string text, List<Row> items)
    {
        var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}[\p{L}\p{N}'-]*").Select(w => w.Value).ToHashSet();
        Row? best = null;
        var bestScore = 0.0;
        foreach (var item in items)
        {
            double score;
            if (item.Code.Length > 0 && Regex.IsMatch(text, @"\b" + Regex.Escape(item.Code) + @"\b", RegexOptions.IgnoreCase))
                score = 1000 + item.Code.Length;
            else if (Regex.IsMatch(text, @"\b" + Regex.Escape(item.Name) + @"(?:s|es)?\b", RegexOptions.IgnoreCase))
                score = 500 + item.Name.Length;
            else
            {
                var nameWords = Regex.Matches(item.Name.ToLowerInvariant(), @"\p{L}[\p{L}\p{N}'-]*").Select(w => w.Value)
                    .Where(w => w.Length >= 3).ToList();
                if (nameWords.Count == 0) continue;
                var hits = nameWords.Count(w => words.Contains(w) || words.Contains(w + "s") || words.Contains(w + "es")
                                                || (w.EndsWith('s') && words.Contains(w[..^1])));
                score = hits == 0 ? 0 : 100.0 * hits / nameWords.Count;
            }
            if (score > bestScore) { best = item; bestScore = score; }
        }
        return best;
    }

    /// <summary>The first number in the part (digits or a number word) that isn't inside the item's own name or code.</summary>
    static decimal Quantity(string text, Row item)
    {
        var rest = Regex.Replace(text, @"\b" + Regex.Escape(item.Name) + @"\b", " ", RegexOptions.IgnoreCase);
        if (item.Code.Length > 0) rest = Regex.Replace(rest, @"\b" + Regex.Escape(item.Code) + @"\b", " ", RegexOptions.IgnoreCase);
        var number = Regex.Match(rest, @"(?<![\p{L}])\d+(?:\.\d+)?");
        if (number.Success) return decimal.Parse(number.Value, CultureInfo.InvariantCulture);
        foreach (Match word in Regex.Matches(rest, @"\p{L}+"))
            if (Words.TryGetValue(word.Value, out var value)) return value;
        return 1m;
    }

    /// <summary>
    /// Builds a value of the schema's shape from what was read: strings naming a customer, an item
    /// or a note take those; numbers naming a quantity or a price take those (null where the schema
    /// allows it and nothing was said); an array of objects takes one entry per line read.
    /// </summary>
    static JsonNode? Fill(JsonElement schema, Dictionary<string, object?> facts, Line? line, string name = "")
    {
        var types = schema.TryGetProperty("type", out var t)
            ? t.ValueKind == JsonValueKind.Array ? t.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [t.GetString() ?? ""]
            : ["object"];
        var key = name.ToLowerInvariant();

        if (types.Contains("object"))
        {
            var obj = new JsonObject();
            if (schema.TryGetProperty("properties", out var properties))
                foreach (var p in properties.EnumerateObject())
                    obj[p.Name] = Fill(p.Value, facts, line, p.Name);
            return obj;
        }
        if (types.Contains("array"))
        {
            var array = new JsonArray();
            if (schema.TryGetProperty("items", out var itemSchema))
                foreach (var each in (List<Line>)facts["lines"]!)
                    array.Add(Fill(itemSchema, facts, each, name));
            return array;
        }
        if (types.Contains("number") || types.Contains("integer"))
        {
            decimal? value = key.Contains("price") ? line?.UnitPrice
                : key.Contains("quantity") || key.Contains("qty") ? line?.Quantity
                : null;
            return value is { } v ? JsonValue.Create(v) : types.Contains("null") ? null : JsonValue.Create(0m);
        }
        if (types.Contains("string"))
        {
            var value = key.Contains("customer") ? (string?)facts["customer"]
                : key.Contains("item") ? line?.ItemCode
                : key.Contains("note") ? (string?)facts["note"]
                : null;
            return value is null && types.Contains("null") ? null : JsonValue.Create(value ?? "");
        }
        return null;
    }
}
