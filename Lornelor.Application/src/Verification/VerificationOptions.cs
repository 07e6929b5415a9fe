namespace Lornelor.Application.Features.Verification;

/// <summary>How a shop's double-checking runs and how its people are told about it.</summary>
public sealed record VerificationOptions
{
    /// <summary>Whether checking is in force at all. Off by default — the new mechanism is opt-in per shop.</summary>
    public bool Enabled { get; init; }

    /// <summary>How long a queued person has before <i>something</i> in LORNELOR reminds them — an email, or just a nudge in the app.</summary>
    public int ReminderHours { get; init; } = 24;

    /// <summary>Send the reminder <i>and</i> the everyday notices by email.</summary>
    public bool Email { get; init; }

    /// <summary>Allow direct chat between staff in the app.</summary>
    public bool Chat { get; init; } = true;

    /// <summary>Tell whoever can act when a <b>voucher</b> is waiting.</summary>
    public bool NotifyVoucherApprovals { get; init; } = true;

    /// <summary>…and when something <b>else</b> is waiting.</summary>
    public bool NotifyOtherApprovals { get; init; } = true;

    /// <summary>Whether the persistent bell exists at all. On by default; a shop may turn it off.</summary>
    public bool Bell { get; init; } = true;
}
