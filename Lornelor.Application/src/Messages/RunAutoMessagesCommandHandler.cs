/*
 * Sends a company's automatic emails and staff notices when an administrator asks, and returns how
 * many went out. After the role, company and options checks, two stages run, each under one static
 * gate. The first reads a stored watermark, sends payment messages and document alerts for records
 * newer than it, then moves it forward. The second claims the current day in settings, then sends
 * reminders, statements and scheduled reports. Every email passes through SendAsync, which keeps
 * the tallies in instance fields; the tallies become a summary that is stored in settings and
 * audited.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Enums;
using System.Globalization;
using System.Text;

namespace Lornelor.Application.Features.Messages;

/// <summary>
/// Sends whatever automatic messages are due. Whoever hits it first
/// does the work, the rest find nothing to do.
/// </summary>
public sealed class RunAutoMessagesCommandHandler : IRequestHandler<RunAutoMessagesCommand, Result<int>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    private readonly ISettingsService _settings;
    private readonly IDateTimeProvider _clock;
    private readonly ISender _sender;
    private readonly Notifier _notifier;
    private readonly IAuditService _audit;
    /// <summary>
    /// Optional, so the handler can be built without an email sender; when it is null, SendAsync
    /// records a failure text instead of sending.
    /// </summary>
    private readonly IEmailSender? _email;

    /// <summary>
    /// Tallies for the run. SendAsync and SendAlertsAsync add to _sent, and SendAsync adds to
    /// _noAddress. _failure keeps only the first failure text, because every writer uses ??=.
    /// </summary>
    private int _sent;
    private int _noAddress;
    private string? _failure;

    public RunAutoMessagesCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService user,
        ISettingsService settings,
        IDateTimeProvider clock,
        ISender sender,
        Notifier notifier,
        IAuditService audit,
        IEmailSender? email = null)
    {
        _db = db;
        _user = user;
        _settings = settings;
        _clock = clock;
        _sender = sender;
        _notifier = notifier;
        _audit = audit;
        _email = email;
    }

    /// <summary>
    /// Settings keys: the watermark as a round-trip ("O") timestamp, the last claimed day as
    /// yyyy-MM-dd, and the last summary line.
    /// </summary>
    private const string WatermarkKey = "Messages.Watermark";
    private const string LastDailyKey = "Messages.LastDaily";
    private const string LastResultKey = "Messages.LastResult";

    /// <summary>Lets one run at a time read, use and move the watermark, and claim the day's batch.</summary>
    private static readonly SemaphoreSlim WatermarkGate = new(1, 1);

    public async Task<Result<int>> Handle(RunAutoMessagesCommand request, CancellationToken ct)
    {
        // The role check comes first, so a non-admin is turned away before any settings or
        // database reads.
        if (_user.CurrentRole != UserRole.Admin)
        {
            return Result.Failure<int>("Only an administrator can run this.");
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<int>();
        }

        // When every message type is off, the handler returns zero and writes no watermark, day
        // claim, summary or audit entry.
        var options = (await CompanyOptions.LoadAsync(_db, companyId, ct)).Messages;
        if (!options.AnyOn)
        {
            return Result.Success<int>(0);
        }

        // If no company row matches, the fallback name is used in subjects and sign-offs.
        var company = await _db.Companies.AsNoTracking()
                          .Where(c => c.Id == companyId)
                          .Select(c => c.Name)
                          .FirstOrDefaultAsync(ct)
                      ?? "LORNELOR";

        // Whatever has happened since the last time this ran. Everyone who
        // asks shares it, so whoever hits it first does the work and the
        // rest find nothing. The first time there is no watermark, so it
        // only writes one and sends nothing - the backlog of existing
        // history is never announced.
        if (options.PaymentMessages || options.Alerts)
        {
            // The gate is static, so every instance of this handler in the process waits on it.
            // This is what lets only one caller act on a given watermark.
            await WatermarkGate.WaitAsync(ct);
            try
            {
            // The time is read before the queries and later stored as the new watermark, so the
            // next window starts here rather than at the end of sending.
            var now = _clock.UtcNow;
            var watermark = await _settings.GetAsync(WatermarkKey, null, ct);

            // A missing or unreadable watermark fails the parse, so nothing is sent; the write
            // below then simply sets a starting point.
            if (DateTime.TryParse(
                    watermark, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var since))
            {
                if (options.PaymentMessages)
                {
                    await SendPaymentMessagesAsync(companyId, company, since, ct);
                }

                if (options.Alerts)
                {
                    await SendAlertsAsync(companyId, since, ct);
                }
            }

            // The write is reached whether or not the parse succeeded. If a send above throws,
            // this write is skipped, the watermark stays where it was, and the finally still
            // releases the gate.
            await _settings.SetAsync(
                WatermarkKey, now.ToString("O", CultureInfo.InvariantCulture), "Messages", ct);
            }
            finally
            {
                WatermarkGate.Release();
            }
        }

        // request.Today lets a caller pick the day; .Date drops the time so the text and the
        // due-date maths use midnight.
        var today = (request.Today ?? _clock.LocalNow).Date;
        var todayText = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var daily = false;
        await WatermarkGate.WaitAsync(ct);
        try
        {
            // The check and the claim happen together under the gate, so only one caller per day
            // sees daily as true. Because the claim is written before any sending, a failure later
            // in the batch leaves the day claimed. A request with Daily false never claims the
            // day.
            daily = request.Daily && await _settings.GetAsync(LastDailyKey, null, ct) != todayText;
            if (daily) await _settings.SetAsync(LastDailyKey, todayText, "Messages", ct);
        }
        finally
        {
            WatermarkGate.Release();
        }

        if (daily)
        {
            if (options.PaymentReminders)
            {
                await SendRemindersAsync(companyId, company, options, today, ct);
            }

            // Statements go out only on days that AutoMessages.IsDue accepts for the configured
            // schedule. Each scheduled report is checked the same way against its own schedule.
            if (AutoMessages.IsDue(options.Statements, today))
            {
                await SendStatementsAsync(companyId, company, options.Statements, today, ct);
            }

            // A null report list is treated as empty.
            foreach (var report in options.ScheduledReports ?? new())
            {
                if (AutoMessages.IsDue(report.Every, today))
                {
                    await SendReportAsync(company, report, today, ct);
                }
            }
        }

        // When nothing was sent, skipped or failed, the previous LastResult is kept and no audit
        // entry is written.
        if (_sent == 0 && _noAddress == 0 && _failure is null)
        {
            return Result.Success<int>(0);
        }

        // For example, three sent, one blank address and a missing email sender give "…: 3 sent, 1
        // had no email address. Some weren't sent: email isn't available."
        var result = $"{_clock.LocalNow:dd MMM yyyy HH:mm}: {_sent} sent"
                     + (_noAddress > 0 ? $", {_noAddress} had no email address" : string.Empty)
                     + (_failure is null ? "." : ". Some weren't sent: " + _failure);

        await _settings.SetAsync(LastResultKey, result, "Messages", ct);
        await _audit.LogAsync("Messages", nameof(Company), companyId,
            AuditAction.Update, "Automatic messages: " + result, ct: ct);

        // Only successful sends are returned, even when some failed; the failures reach only the
        // stored summary and the audit text.
        return Result.Success<int>(_sent);
    }

    private async Task SendAsync(string to, string subject, string body,
        string? fileName, byte[]? file, CancellationToken ct)
    {
        // An address that fails this check is counted as missing, not as a failure, and nothing is
        // sent.
        if (!AutoMessages.LooksLikeEmail(to))
        {
            _noAddress++;
            return;
        }

        if (_email is null)
        {
            _failure ??= "email isn't available.";
            return;
        }

        string? failure;
        try
        {
            // A file selects the attachment call; fileName is asserted non-null because callers
            // pass both or neither.
            failure = file is null
                ? await _email.SendAsync(to, subject, body, ct)
                : await _email.SendWithFileAsync(to, subject, body, fileName!, file, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation propagate; any other exception becomes this fixed text,
            // so the run carries on with the next recipient.
            failure = "the email server couldn't be reached.";
        }

        // A null return from the sender means success; any text is taken as the reason it failed.
        if (failure is null)
        {
            _sent++;
        }
        else
        {
            _failure ??= failure;
        }
    }

    /// <summary>
    /// One message per customer listing the invoices of theirs that are
    /// coming due or past due.
    /// </summary>
    private async Task SendRemindersAsync(Guid companyId, string company,
        AutoMessageOptions options, DateTime today, CancellationToken ct)
    {
        // The window runs from two years back to RemindDaysBefore days ahead. With 3, an invoice
        // due three days from today is included, and one due four days ahead is not.
        var latest = today.AddDays(options.RemindDaysBefore);
        var oldest = today.AddYears(-2);

        // Only posted, undeleted invoices with a customer, a due date and an unpaid remainder
        // qualify; Left is the amount still owed.
        var lines = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                        && i.Status == DocumentStatus.Posted && i.CustomerId != null
                        && i.DueDate != null
                        && i.DueDate >= oldest && i.DueDate <= latest
                        && i.TotalAmount > i.PaidAmount)
            .Select(i => new
            {
                i.CustomerId, i.InvoiceNumber, i.InvoiceDate,
                Due = i.DueDate!.Value,
                Left = i.TotalAmount - i.PaidAmount,
            })
            .ToListAsync(ct);

        // RemindsOn receives days past due, which are negative before the due date. An invoice due
        // in three days gives -3, and one due five days ago gives 5.
        var due = lines.Where(i => AutoMessages.RemindsOn(options, (today - i.Due.Date).Days));

        // Grouping by customer gives one message per customer, listing all of their qualifying
        // invoices.
        var customers = due.GroupBy(i => i.CustomerId!.Value).ToList();
        if (customers.Count == 0)
        {
            return;
        }

        var ids = customers.Select(g => g.Key).ToList();
        // One query loads every needed customer; a customer id with no row here is skipped below
        // without being counted.
        var people = await _db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.Email })
            .ToDictionaryAsync(c => c.Id, ct);

        foreach (var group in customers)
        {
            if (!people.TryGetValue(group.Key, out var person))
            {
                continue;
            }

            // A single invoice already past due switches both the opening sentence and the subject
            // to the payment-due wording.
            var overdue = group.Any(i => i.Due.Date < today);

            var sb = new StringBuilder($"Dear {person.Name},\n\n");
            sb.AppendLine(overdue
                ? "Our records show these invoices are due for payment:"
                : "This is a reminder of invoices coming due:");
            sb.AppendLine();
            foreach (var i in group.OrderBy(i => i.Due))
            {
                sb.AppendLine($"{i.InvoiceNumber}, dated {i.InvoiceDate:dd MMM yyyy}, " +
                              $"due {i.Due:dd MMM yyyy}: {i.Left:N2} left to pay");
            }

            sb.AppendLine();
            sb.AppendLine($"Total: {group.Sum(i => i.Left):N2}");
            sb.AppendLine();
            sb.AppendLine("If you have already paid, please ignore this message.");
            sb.AppendLine();
            sb.Append(company);

            // The stored email is passed on as it is; SendAsync's address check decides whether it
            // counts as no address.
            await SendAsync(person.Email!,
                (overdue ? "Payment due: " : "Payment reminder: ") + company,
                sb.ToString(), null, null, ct);
        }
    }

    /// <summary>
    /// A copy of every customer's statement, through the same code the
    /// statement page uses.
    /// </summary>
    private async Task SendStatementsAsync(Guid companyId, string company,
        MessageSchedule every, DateTime today, CancellationToken ct)
    {
        // AutoMessages.PeriodFor turns the schedule and today into the statement's from and to
        // dates.
        var (from, to) = AutoMessages.PeriodFor(every, today);

        // Customers with a null or empty email are left out here, so they never add to the
        // no-address count.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive
                        && c.Email != null && c.Email != "")
            .Select(c => new { c.Id, c.Name, c.Email, c.OutstandingBalance })
            .ToListAsync(ct);

        foreach (var customer in customers)
        {
            // Cancellation is checked once per customer, so a long list stops between statements.
            ct.ThrowIfCancellationRequested();

            var statement = await _sender.Send(
                new GetCustomerStatementQuery(customer.Id, from, to), ct);

            // A failed statement query records its error (only the first is kept) and moves on to
            // the next customer.
            if (statement.IsFailure)
            {
                _failure ??= statement.Error;
                continue;
            }

            // A customer with no entries in the period and a zero balance gets no statement. One
            // with a balance but no entries still gets one, with the no-entries line.
            if (statement.Value.Count == 0 && customer.OutstandingBalance == 0)
            {
                continue;
            }

            var sb = new StringBuilder($"Dear {customer.Name},\n\nYour statement from {from:dd MMM yyyy} to {to:dd MMM yyyy}:\n\n");
            foreach (var line in statement.Value)
            {
                // Each line shows the debit if it is non-zero, otherwise the credit if non-zero,
                // otherwise neither, followed by the running balance.
                sb.AppendLine($"{line.Date:dd MMM yyyy}  {line.DocumentNumber}  {line.Description}  " +
                              (line.Debit != 0 ? $"Dr {line.Debit:N2}" :
                               line.Credit != 0 ? $"Cr {line.Credit:N2}" : string.Empty) +
                              $"  Balance {line.Balance:N2}");
            }

            if (statement.Value.Count == 0)
            {
                sb.AppendLine("No entries in this period.");
            }

            sb.AppendLine();
            sb.AppendLine($"Balance owed today: {customer.OutstandingBalance:N2}");
            sb.AppendLine();
            sb.Append(company);

            await SendAsync(customer.Email!, "Statement from " + company, sb.ToString(), null, null, ct);
        }
    }

    private async Task SendReportAsync(string company, ScheduledReport report,
        DateTime today, CancellationToken ct)
    {
        // The report covers the period that PeriodFor gives for this report's own schedule.
        var (from, to) = AutoMessages.PeriodFor(report.Every, today);

        var result = await _sender.Send(
            new GetFinancialReportQuery(report.Report, from, to), ct);

        // A failed report records the first error and sends nothing for this report.
        if (result.IsFailure)
        {
            _failure ??= result.Error;
            return;
        }

        // Every character that is not a letter or digit becomes '-', so "Profit & Loss" gives
        // "Profit---Loss", and the file is then named like Profit---Loss-yyyy-MM-dd.csv from the
        // period's end date.
        var name = new string(result.Value.Title
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());

        // UTF8Encoding(true) writes a byte order mark at the start of the CSV bytes.
        await SendAsync(report.To, result.Value.Title + ": " + company,
            $"{result.Value.Title}\n{result.Value.Period}\n\nAttached, to open in Excel.\n\nSent by LORNELOR for {company}.",
            $"{name}-{to:yyyy-MM-dd}.csv",
            new UTF8Encoding(true).GetBytes(AutoMessages.Csv(result.Value)), ct);
    }

    /// <summary>Everything recorded since the last run.</summary>
    private async Task SendPaymentMessagesAsync(Guid companyId, string company,
        DateTime since, CancellationToken ct)
    {
        // Only vouchers created after the watermark count. Receipts need a customer, payments need
        // a supplier, and cancelled or deleted vouchers are left out.
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsDeleted && !v.IsCancelled
                        && v.CreatedOn > since
                        && (v.Kind == VoucherKind.PaymentReceipt && v.CustomerId != null
                            || v.Kind == VoucherKind.Payment && v.SupplierId != null))
            .Select(v => new
            {
                v.Kind, v.CustomerId, v.SupplierId, v.VoucherNumber, Date = v.VoucherDate, v.Amount,
                v.Reference
            })
            .ToListAsync(ct);

        // Every payment made tells the supplier paid. Every payment
        // received tells the customer who paid in.
        foreach (var voucher in vouchers)
        {
            // The voucher kind decides which party table is read and which wording is used.
            var toCustomer = voucher.Kind == Domain.Enums.VoucherKind.PaymentReceipt;

            // Each voucher makes its own party lookup.
            var person = toCustomer
                ? await _db.Customers.AsNoTracking().Where(c => c.Id == voucher.CustomerId)
                    .Select(c => new
                    {
                        c.Name, c.Email
                    })
                    .FirstOrDefaultAsync(ct)
                : await _db.Suppliers.AsNoTracking().Where(s => s.Id == voucher.SupplierId)
                    .Select(s => new
                    {
                        s.Name, s.Email
                    })
                    .FirstOrDefaultAsync(ct);

            // A party that can no longer be found is skipped and not counted in any tally.
            if (person is null)
            {
                continue;
            }

            var text = toCustomer
                ? $"We have received your payment of {voucher.Amount:N2} on {voucher.Date:dd MMM yyyy}. Thank you."
                : $"We have paid you {voucher.Amount:N2} on {voucher.Date:dd MMM yyyy}.";

            // The voucher's free-text reference is appended after its number only when it is not
            // blank.
            await SendAsync(person.Email!,
                (toCustomer ? "Payment received: " : "Payment made: ") + company,
                $"Dear {person.Name},\n\n{text}\nReference: {voucher.VoucherNumber}" +
                (string.IsNullOrWhiteSpace(voucher.Reference) ? string.Empty : ", " + voucher.Reference) +
                "\n\n" + company,
                null, null, ct);
        }
    }

    /// <summary>
    /// Sales invoices and purchase bills made or cancelled, and purchase
    /// orders made or changed, since the last run, sent as one notice to
    /// the site's active admins and managers.
    /// </summary>
    private async Task SendAlertsAsync(Guid companyId, DateTime since, CancellationToken ct)
    {
        // Alert lines are gathered in a fixed order: sales invoices, then purchase bills, then
        // purchase orders, each sorted by CreatedOn.
        var alerts = new List<string>();

        // A posted invoice counts if it was created after the watermark, and a cancelled one if it
        // was modified after it.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                        && (i.CreatedOn > since && i.Status == DocumentStatus.Posted
                          || i.ModifiedOn > since && i.Status == DocumentStatus.Cancelled))
            .Select(i => new
            {
                i.InvoiceNumber, i.CustomerName, i.TotalAmount, i.Status, i.CreatedOn,
            })
            .OrderBy(i => i.CreatedOn)
            .ToListAsync(ct);
        alerts.AddRange(invoices.Select(i =>
            $"Sales invoice {i.InvoiceNumber} {(i.Status == DocumentStatus.Cancelled ? "cancelled or changed" : "made")}: " +
            $"{i.CustomerName}, {i.TotalAmount:N2}"));

        var bills = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                        && (i.CreatedOn > since && i.Status == DocumentStatus.Posted
                          || i.ModifiedOn > since && i.Status == DocumentStatus.Cancelled))
            .Select(i => new
            {
                i.DocumentNumber, i.TotalAmount, i.Status, i.CreatedOn,
            })
            .OrderBy(i => i.CreatedOn)
            .ToListAsync(ct);
        alerts.AddRange(bills.Select(i =>
            $"Purchase bill {i.DocumentNumber} {(i.Status == DocumentStatus.Cancelled ? "cancelled or changed" : "made")}: {i.TotalAmount:N2}"));

        // Only orders whose Kind converts to 2 and that were modified after the watermark are
        // listed.
        var orders = await _db.OrderDocuments.AsNoTracking()
            .Where(o => o.CompanyId == companyId && !o.IsDeleted && (int)o.Kind == 2
                        && o.ModifiedOn > since)
            .Select(o => new
            {
                o.Number, o.PartyName, o.TotalAmount, o.CreatedOn,
            })
            .OrderBy(o => o.CreatedOn)
            .ToListAsync(ct);
        // An order created after the watermark is labelled made; an older one that was modified is
        // labelled changed.
        alerts.AddRange(orders.Select(o =>
            $"Purchase order {o.Number} {(o.CreatedOn > since ? "made" : "changed")}: {o.PartyName}, {o.TotalAmount:N2}"));

        // With no alerts, no notices are sent and SaveChangesAsync is not called.
        if (alerts.Count == 0)
        {
            return;
        }

        // The business's own people by their role here; support accounts are left out. With no
        // matching users, the notices go to no one and nothing is counted.
        var people = (await AccountAccess.PeopleInAsync(_db, companyId, ct))
            .Where(u => u.Role == UserRole.Admin || u.Role == UserRole.Manager)
            .Select(u => u.Id)
            .ToList();

        // One alert becomes the title itself; seven give "7 documents made or changed".
        var title = alerts.Count == 1 ? alerts[0] : $"{alerts.Count} documents made or changed";
        // The body lists at most 50 alerts. With 73 alerts, 50 lines are followed by "… and 23
        // more."
        var body = string.Join('\n', alerts.Take(50))
                   + (alerts.Count > 50 ? $"\n… and {alerts.Count - 50} more." : string.Empty);

        foreach (var person in people)
        {
            await _notifier.NotifyAsync(companyId, person, title, body, ct: ct);
        }

        // Saved once after all notices, not once per recipient.
        await _db.SaveChangesAsync("system", ct);
        // Each recipient adds one to the sent count, however many alerts their notice holds.
        _sent += people.Count;
    }
}
