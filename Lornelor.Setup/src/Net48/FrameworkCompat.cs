using System.Reflection;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of later Windows Forms; .NET Framework 4.8 has no such enum.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    internal static class ApplicationCompat
    {
        extension(Application)
        {
            /// <summary>
            /// On Windows, marks the process DPI-aware before any window exists (system-wide
            /// awareness is all .NET Framework forms support; other modes fall back to it).
            /// Elsewhere there is nothing to set, and the result is false.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode)
            {
                if (mode == HighDpiMode.DpiUnaware || Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return false;
                try
                {
                    return SetProcessDPIAware();
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }
}

namespace System
{
    internal static class EnvironmentCompat
    {
        extension(Environment)
        {
            /// <summary>
            /// The running program's exe. Under Mono the process is mono itself, so this is the
            /// entry assembly's file, which on .NET Framework is the same exe.
            /// </summary>
            public static string? ProcessPath =>
                Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location
                    ? location
                    : Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }
    }
}
