using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lornelor.Update.Core;

/// <summary>
/// Main exe -> updater: "install this package, then restart me".
///
/// The updater needs two things the exe cannot get by itself once it has exited:
/// where to put the files (the exe may have been launched from anywhere), and
/// which executable to start afterwards. Both travel in one small file.
/// </summary>
public sealed class UpdateApplyRequest
{
    /// <summary>
    /// Defaults are empty strings, so a field missing from the JSON still reads as non-null after
    /// Parse.
    /// </summary>
    public string PackageZipPath { get; set; } = string.Empty;
    public string InstallDirectory { get; set; } = string.Empty;

    /// <summary>Executable to start after the install.</summary>
    public string RestartExePath { get; set; } = string.Empty;

    /// <summary>What the manifest says is in the package.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Package checksum, SHA256.</summary>
    public string PackageSha256 { get; set; } = string.Empty;

    /// <summary>PID the updater has to wait out before touching a locked DLL.</summary>
    public int WaitForProcessId { get; set; }

    /// <summary>
    /// Shared by ToJson and Parse so both sides agree. Any property-name casing is accepted, and
    /// indented output stays readable by hand.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Blank text gives null instead of throwing. A literal JSON null also gives null, while
    /// malformed JSON still throws JsonException.
    /// </summary>
    public static UpdateApplyRequest? Parse(string json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<UpdateApplyRequest>(json, JsonOptions);
}
