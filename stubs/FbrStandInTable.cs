// Stand-in for FBR's Digital Invoicing servers (gw.fbr.gov.pk): the table they answer from. It ships
// as fbr-standin.json (taxpayers' registration and active-taxpayer status, and the rows of each
// reference endpoint; setting Fbr:StandInTable to use another file) and keeps what it hands out (its
// running invoice count and the HS codes asked about) in a state file (setting Fbr:StandInState,
// default fbr-standin-state.json under Storage:Root).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Lornelor.Stubs;

public sealed class FbrStandInTable
{
    public sealed record Taxpayer(string RegistrationNo, string Name, string Type, bool Active);

    public sealed record HsAnswer(string HsCode, List<string> Units, DateTime CheckedOn);

    sealed class State
    {
        public Dictionary<string, int> Counts { get; set; } = [];
        public List<HsAnswer> HsCodes { get; set; } = [];
        public List<DateTime> Lookups { get; set; } = [];
    }

    readonly object _gate = new();
    readonly string _statePath;
    readonly State _state;
    readonly IReadOnlyList<Taxpayer> _taxpayers;
    readonly Dictionary<string, JsonArray> _reference;

    public FbrStandInTable(IConfiguration configuration)
    {
        var tablePath = configuration["Fbr:StandInTable"] ?? Path.Combine(AppContext.BaseDirectory, "fbr-standin.json");
        var table = JsonNode.Parse(File.ReadAllText(tablePath))!.AsObject();
        _taxpayers = table["taxpayers"]?.Deserialize<List<Taxpayer>>(new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
        _reference = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, rows) in table["reference"]?.AsObject() ?? [])
            if (rows is JsonArray list) _reference[path.Trim('/')] = list;

        _statePath = configuration["Fbr:StandInState"]
            ?? Path.Combine(configuration["Storage:Root"] ?? "data", "fbr-standin-state.json");
        _state = File.Exists(_statePath)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) ?? new State()
            : new State();
    }

    /// <summary>The taxpayer with this NTN, CNIC or STRN, punctuation aside.</summary>
    public Taxpayer? FindTaxpayer(string registrationNo)
    {
        var key = Key(registrationNo);
        return key.Length == 0 ? null : _taxpayers.FirstOrDefault(t => Key(t.RegistrationNo) == key);
    }

    /// <summary>
    /// The rows of one reference endpoint (<c>v1/provinces</c>, <c>v2/SaleTypeToRate?…</c>), or null
    /// when there is no such endpoint. A query value keeps the rows whose field of that name holds
    /// it (or, for a list, contains it); rows without the field, and the date, don't narrow. The
    /// fields used to narrow are left out of the answer, as FBR answers only its own columns.
    /// </summary>
    public JsonArray? Reference(string pathAndQuery)
    {
        var parts = pathAndQuery.Trim().TrimStart('/').Split('?', 2);
        if (!_reference.TryGetValue(parts[0].Trim('/'), out var rows)) return null;
        var query = (parts.Length > 1 ? parts[1] : "")
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => (Name: Uri.UnescapeDataString(p[0]), Value: p.Length > 1 ? Uri.UnescapeDataString(p[1]) : ""))
            .Where(p => !p.Name.Equals("date", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var answer = new JsonArray();
        foreach (var row in rows.OfType<JsonObject>())
        {
            var narrowedBy = new List<string>();
            var keep = true;
            foreach (var (name, value) in query)
            {
                var field = row.FirstOrDefault(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (field.Key is null) continue;
                narrowedBy.Add(field.Key);
                var held = field.Value is JsonArray many ? many.Select(v => v?.ToString() ?? "") : [field.Value?.ToString() ?? ""];
                keep &= held.Any(h => Key(h) == Key(value));
            }
            if (!keep) continue;
            var copy = new JsonObject();
            foreach (var (name, value) in row)
                if (!narrowedBy.Contains(name)) copy[name] = value?.DeepClone();
            answer.Add(copy);
        }
        return answer;
    }

    /// <summary>The next number in the running count for one seller on one day.</summary>
    public int NextCount(string seller, DateTime date)
    {
        lock (_gate)
        {
            var key = $"{seller}:{date:yyyyMMdd}";
            _state.Counts[key] = _state.Counts.GetValueOrDefault(key) + 1;
            Save();
            return _state.Counts[key];
        }
    }

    /// <summary>Keeps FBR's answer for an HS code, as LORNELOR's list of codes already checked.</summary>
    public void Remember(string hsCode, IReadOnlyList<string> units, DateTime at)
    {
        lock (_gate)
        {
            _state.HsCodes.RemoveAll(h => h.HsCode == hsCode);
            _state.HsCodes.Add(new HsAnswer(hsCode, [.. units], at));
            Save();
        }
    }

    /// <summary>Counts one lookup of an HS code with FBR.</summary>
    public void CountLookup(DateTime at)
    {
        lock (_gate)
        {
            _state.Lookups.RemoveAll(l => l.Date < at.Date);
            _state.Lookups.Add(at);
            Save();
        }
    }

    public IReadOnlyList<HsAnswer> HsCodes()
    {
        lock (_gate) return [.. _state.HsCodes];
    }

    public (int Today, DateTime? Last) Lookups(DateTime today)
    {
        lock (_gate)
            return (_state.Lookups.Count(l => l.Date == today.Date), _state.Lookups.Count > 0 ? _state.Lookups.Max() : null);
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statePath))!);
        File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));
    }

    /// <summary>Letters and digits only, upper case: "0101.2100" and "01012100" are one key.</summary>
    public static string Key(string? text) =>
        new((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
