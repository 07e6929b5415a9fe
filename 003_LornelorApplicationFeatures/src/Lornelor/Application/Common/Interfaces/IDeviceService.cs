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

    /// <summary>The stable identity of this machine that a licence's device slot is held by.</summary>
    string? Fingerprint { get; }

    /// <summary>The company this device is working in for the request (see <see cref="CurrentCompanyAccessor"/>); Guid.Empty when none.</summary>
    Guid CompanyId => CurrentCompanyAccessor.CompanyId ?? Guid.Empty;
}
