namespace System;

/// <summary>The char overloads .NET Framework lacks.</summary>
internal static class StringCompat
{
    extension(string value)
    {
        public bool StartsWith(char c) => value.Length > 0 && value[0] == c;
    }
}
