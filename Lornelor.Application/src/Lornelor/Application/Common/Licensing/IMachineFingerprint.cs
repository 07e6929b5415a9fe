namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// Stable identity of the device that uses a license; null when it cannot be computed.
/// </summary>
public interface IMachineFingerprint
{
    /// <summary>
    /// The output must stay the same between runs on one device, since it identifies that device.
    /// </summary>
    string? Compute();
}
