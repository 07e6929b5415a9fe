using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// An email that puts an account on a business — one row per business, so an
/// account invited into three businesses is three invitations, answered one
/// at a time.
///
/// The code proves the opener holds the mailbox the invitation was sent to;
/// only its hash is kept, and it stops working after a number of tries or
/// once the invitation runs out.
/// </summary>
public sealed class Invitation : BaseEntity
{
    /// <summary>
    /// UntilUtc is SentUtc plus seven days: sent at 09:00 on the 1st, it stops being open at
    /// exactly 09:00 on the 8th.
    /// </summary>
    public const int Days = 7;
    public const int MaxTries = 5;

    private Invitation() { }

    public Invitation(Guid clientId, Guid businessId, Guid userId,
        string emailKey, string codeHash, string invitedBy, DateTime nowUtc)
    {
        if (clientId == Guid.Empty) throw new ArgumentException("Group is required.", nameof(clientId));
        if (businessId == Guid.Empty) throw new ArgumentException("Business is required.", nameof(businessId));
        if (userId == Guid.Empty) throw new ArgumentException("Person is required.", nameof(userId));
        if (string.IsNullOrWhiteSpace(emailKey)) throw new ArgumentException("Email is required.", nameof(emailKey));
        if (string.IsNullOrWhiteSpace(codeHash)) throw new ArgumentException("Code is required.", nameof(codeHash));

        Id = Guid.NewGuid();
        ClientId = clientId;
        BusinessId = businessId;
        UserId = userId;
        EmailKey = emailKey;
        CodeHash = codeHash;
        // A blank inviter is shown as "The owner".
        InvitedBy = string.IsNullOrWhiteSpace(invitedBy) ? "The owner" : invitedBy.Trim();
        SentUtc = nowUtc;
        UntilUtc = nowUtc.AddDays(Days);
    }

    public Guid ClientId { get; private set; }
    public Guid BusinessId { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>the mailbox the code was sent to</summary>
    public string EmailKey { get; private set; } = string.Empty;

    public string CodeHash { get; private set; } = string.Empty;

    public string InvitedBy { get; private set; } = string.Empty;

    public int Tries { get; private set; }

    public DateTime SentUtc { get; private set; }
    public DateTime UntilUtc { get; private set; }

    public DateTime? AcceptedUtc { get; private set; }
    public DateTime? DeclinedUtc { get; private set; }
    public DateTime? CancelledUtc { get; private set; }

    /// <summary>
    /// The comparison is strict, so at exactly UntilUtc the invitation is already closed.
    /// </summary>
    public bool IsOpen(DateTime nowUtc) =>
        AcceptedUtc == null && DeclinedUtc == null && CancelledUtc == null
        && UntilUtc > nowUtc;

    /// <summary>
    /// Five tries are allowed: once Try has run five times, Tries is 5 and the code no longer works
    /// even while the invitation is open.
    /// </summary>
    public bool CodeWorks(DateTime nowUtc) => IsOpen(nowUtc) && Tries < MaxTries;

    /// <summary>
    /// Try only counts; matching the code against CodeHash happens elsewhere.
    /// </summary>
    public void Try() => Tries++;

    /// <summary>
    /// These set their stamp without looking at the others; Status reads them in the order
    /// accepted, declined, cancelled, so the first one set wins.
    /// </summary>
    public void Accept(DateTime nowUtc) => AcceptedUtc = nowUtc;
    public void Decline(DateTime nowUtc) => DeclinedUtc = nowUtc;
    public void Cancel(DateTime nowUtc) => CancelledUtc = nowUtc;

    public string Status(DateTime nowUtc)
    {
        if (AcceptedUtc != null) return "Joined";
        if (DeclinedUtc != null) return "Declined";
        if (CancelledUtc != null) return "Invitation cancelled";
        // Expiry is checked after the three answers, so an answered invitation keeps its answer
        // after UntilUtc passes.
        if (UntilUtc <= nowUtc) return "Invitation ran out";
        return "Invited, waiting";
    }
}
