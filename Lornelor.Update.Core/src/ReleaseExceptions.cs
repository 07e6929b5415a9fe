using System;

namespace Lornelor.Update.Core;

/// <summary>A public file whose signature is missing or was not made by a trusted LORNELOR key.</summary>
public sealed class NotSignedException : Exception
{
    public NotSignedException(string key)
        : base($"{key} is not signed by LORNELOR.")
    {
        Key = key;
    }

    /// <summary>The object key of the refused file.</summary>
    public string Key { get; }
}

/// <summary>A signed manifest published for a release line this build does not belong to.</summary>
public sealed class WrongReleaseLineException : Exception
{
    public WrongReleaseLineException(string? manifestLine)
        : base($"The manifest is for the '{manifestLine}' line; this build belongs to '{ReleaseLine.Current.Name}'.")
    {
    }
}
