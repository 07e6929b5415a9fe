namespace Lornelor.Domain.Enums;

/// <summary>
/// Where a change came from.
/// </summary>
public enum RequestChannel
{
    Server = 0,
    WindowsDesktop,
    Web,
    Phone,
    Integration
}
