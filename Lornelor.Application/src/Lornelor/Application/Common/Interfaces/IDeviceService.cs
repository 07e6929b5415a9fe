using Lornelor.Domain.Enums;

namespace Lornelor.Application.Common.Interfaces;

public interface IDeviceService
{
    string DeviceId { get; }
    string DeviceName { get; }
    string Platform { get; }
    string AppVersion { get; }

    /// <summary>Where this call came from. Back-office clients work directly; the cloud
    /// backoffice uses Portal; anything else is an App.</summary>
    public RequestChannel Channel => default;
}
