using System;
using System.IO;

namespace Lornelor.Update.Core;

/// <summary>
/// The one shared LORNELOR log folder. Every part writes plain text lines; logging never throws,
/// so a full disk or a locked file cannot stop an install or an update.
/// </summary>
public static class DiagnosticLog
{
    private static readonly object Gate = new();

    /// <summary><c>logs\</c> under the local data folder.</summary>
    public static string LogsDirectory => Path.Combine(LornelorInstallLayout.LocalDataDirectory, "logs");

    /// <summary>The shared log, one file per local day.</summary>
    public static string LogPath => Path.Combine(LogsDirectory, $"lornelor-{DateTime.Now:yyyy-MM-dd}.txt");

    /// <summary>One line in the shared log, tagged with the part that wrote it.</summary>
    public static void Write(string tag, string message) =>
        Append(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] {message}");

    /// <summary>Appends one line to <paramref name="path"/>, creating its folder on first use.</summary>
    public static void Append(string path, string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
