using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// Tells someone something — in LORNELOR (the persistent bell) and, where the shop has it switched on and the recipient has an
/// email address, by email too. A delivery that fell over never unwinds the notice.
/// </summary>
public sealed class Notifier
{
    private readonly IApplicationDbContext db;
    private readonly IDeviceService device;
    private readonly IEmailSender? email;

    public Notifier(IApplicationDbContext db, IDeviceService device, IEmailSender? email = null)
    {
        this.db = db;
        this.device = device;
        this.email = email;
    }

    /// <summary>Tell <paramref name="recipientId"/>. <paramref name="buzz"/> marks the notice as a reminder.
    /// The screen it opens may be named <paramref name="route"/> or <paramref name="nav"/>, and who
    /// made it <paramref name="createdBy"/>, <paramref name="userId"/> or <paramref name="by"/>.</summary>
    public async Task NotifyAsync(
        Guid companyId, Guid recipientId, string title, string? body, string? route = null, Guid? recordId = null,
        bool buzz = false, string? createdBy = null, CancellationToken ct = default,
        string? userId = null, string? by = null, string? nav = null)
    {
        route ??= nav;
        createdBy ??= userId ?? by;
        // Records the current device as the notice's origin, alongside who created it.
        var note = new UserNotification(companyId, recipientId, title, body, route, recordId, buzz, device.DeviceId, createdBy);
        // Only staged here; nothing is saved in this method, so the caller's save persists both
        // the notice and any emailed mark set below.
        db.UserNotifications.Add(note);

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (!options.Verification.Email || email is null) return;

        var address = await db.Users.AsNoTracking()
            .Where(u => u.Id == recipientId).Select(u => u.Email).FirstOrDefaultAsync(ct);
        // A blank address or one without '@' ends quietly, and the staged notice still stands.
        if (string.IsNullOrWhiteSpace(address) || !address.Contains('@')) return;

        try
        {
            // A null body concatenates as empty, so the email then carries only the footer text.
            var error = await email.SendAsync(address, $"LORNELOR Business: {title}",
                body + "\n\nOpen LORNELOR Business to see it." + (buzz ? "\n\n(Sent as a reminder.)" : string.Empty), ct);
            // A non-null result is an error text, so only a clean send marks the notice emailed.
            if (error is null) note.MarkEmailed();
        }
        catch (Exception) { /* a failed email never undoes the notice */ }
    }
}
