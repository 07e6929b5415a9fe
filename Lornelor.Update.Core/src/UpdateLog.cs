using System;
using System.IO;

namespace Lornelor.Update.Core;

/// <summary>
/// Where update-check and updater outcomes are written, so a failure can be
/// diagnosed after the window is gone.
///
/// One day per file.
/// </summary>
public static class UpdateLog
{
    /// <summary><c>logs\update\</c> under the one shared LORNELOR log folder, <see cref="DiagnosticLog.LogsDirectory"/>.</summary>
    public static string Directory => Path.Combine(DiagnosticLog.LogsDirectory, "update");

    /// <summary>
    /// Local time picks the file, so entries roll over to a new file at local midnight.
    /// </summary>
    public static string LogPath => PathFor(DateTime.Now);

    /// <summary>
    /// yyyy-MM-dd keeps the day files in date order when sorted by name.
    /// </summary>
    public static string PathFor(DateTime day) =>
        Path.Combine(Directory, $"update-{day:yyyy-MM-dd}.txt");

    public static void Write(string message)
    {
        // Written to the day file first, then to the shared log under the Update tag.
        DiagnosticLog.Append(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");

        // Also into the shared diagnostic log, tagged as an update entry.
        DiagnosticLog.Write("Update", message);
    }
}
