namespace Lornelor.Application.Common.Interfaces;

/// <summary>Reversible obfuscation for support codes. Not security.</summary>
public interface ISupportCodeLocker
{
    string Lock(string code);
    /// <summary>
    /// Unlock can return null while Lock cannot, so callers must handle null.
    /// </summary>
    string? Unlock(string locked);
}
