namespace Lornelor.Application.Features.Attendance;

/// <summary>One user registered on the clock : the badge number (the machine's own key for her) and the display name as it was enrolled there.</summary>
public sealed record MachineUser(string UserId, string Name);

/// <summary>One punch as the machine recorded it : the badge number that stamped it and the time it was recorded.</summary>
public sealed record MachinePunch(string UserId, DateTime Time);

/// <summary>The shape of one device, as its own tally reports it : how many users and how many punches it holds.</summary>
public sealed record MachineInfo(int Users, int Punches);

/// <summary>Everything one pull carries : the users and the punches read from the device.</summary>
public sealed record MachineReading(IReadOnlyList<MachineUser> Users, IReadOnlyList<MachinePunch> Punches);

/// <summary>
/// Signals a failed clock read. The optional inner exception keeps the underlying cause; leave it
/// out when the failure has no originating exception.
/// </summary>
public sealed class AttendanceMachineException(string message, Exception? inner = null) : Exception(message, inner);
