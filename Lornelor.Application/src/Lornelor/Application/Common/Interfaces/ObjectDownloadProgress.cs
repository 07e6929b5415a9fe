namespace Lornelor.Application.Common.Interfaces;

/// <summary>How far a download has got. TotalBytes is null when the server gave no length.</summary>
public sealed record ObjectDownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>0..100; 0 while the total is unknown.</summary>
    public int Percent => TotalBytes is > 0
        ? (int)Math.Max(0, Math.Min(100, BytesReceived * 100 / TotalBytes.Value))
        : 0;
}
