/*
 * Tests the automatic-messages run, which sends payment reminders, customer statements and
 * scheduled report mails, and raises alerts for administrators. The first test points the e-mail
 * settings at a TcpListener on loopback and catches the three mails in arrival order. It then
 * checks their recipients, subjects and bodies, the saved result line, a repeat run that sends
 * nothing, and the refusal for a non-administrator. The second test leaves e-mail unset, so mails
 * fail and are reported unsent; only the in-app notifications are checked, and only for invoices
 * made after the first run. Both use SalesShop and its ready-made Invoice() command, which the
 * tests adjust with `with`.
 */
using System.Net;
using System.Net.Sockets;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Messages;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Enums;
using Lornelor.Tests.Jobs.D;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.A;

/// <summary>Reminders, statements and scheduled reports by e-mail through the business's SMTP settings.</summary>
public class AutoMessagesTests
{
    /// <summary>The loopback SMTP catcher of the e-mail settings test, one message per call.</summary>
    static readonly Func<TcpListener, Task<string>> CatchOneMail = VerificationAndEmailTests.CatchOneMailAsync;

    /// <summary>
    /// Catches mails one after another until `count` have arrived, so they stay in the order
    /// received; the caller bounds the whole wait with a 30-second WaitAsync.
    /// </summary>
    static async Task<List<string>> CatchMailsAsync(TcpListener listener, int count)
    {
        var mails = new List<string>();
        while (mails.Count < count) mails.Add(await CatchOneMail(listener));
        return mails;
    }

    [Fact]
    public async Task Daily_run_mails_reminders_statements_and_reports_once_and_keeps_the_result()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when the
        // settings are saved.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The catching task starts before any mail is sent so the listener is ready. It is awaited
        // only after the run.
        var received = CatchMailsAsync(listener, 3);
        await using var shop = await SalesShop.OpenAsync();
        Ok(await shop.Send(new SaveEmailSettingsCommand("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, "", "", "shop@example.com")));
        var bilal = Ok(await shop.Send(new CreateCustomerCommand("", "Bilal Stores", Email: "bilal@example.com")));

        // The run's day is a Monday (weekly cadence); invoices of the week before it, due 3 days late or in 3 days.
        var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        // The Monday above is (DayOfWeek + 6) % 7 days back. A Wednesday (3) gives 2 days, a
        // Sunday (0) gives 6, and a Monday gives 0.
        var run = new RunAutoMessagesCommand(Daily: true, Today: monday);
        // With every message option still off, the run sends nothing and leaves an empty result
        // text.
        Assert.Equal(0, Ok(await shop.Send(run)));
        Assert.True(string.IsNullOrEmpty(Ok(await shop.Send(new GetAutoMessageResultQuery()))));
        // The late invoice is 3 days overdue and the soon one is due in 3 days, matching the
        // reminder windows saved below. The third uses the template's customer, which the result
        // line counts as having no e-mail address.
        var late = Ok(await shop.Send(shop.Invoice() with { CustomerId = bilal, InvoiceDate = monday.AddDays(-3), DueDate = monday.AddDays(-3) }));
        var soon = Ok(await shop.Send(shop.Invoice() with { CustomerId = bilal, InvoiceDate = monday.AddDays(-2), DueDate = monday.AddDays(3) }));
        var noEmail = Ok(await shop.Send(shop.Invoice() with { InvoiceDate = monday.AddDays(-3), DueDate = monday.AddDays(-3) }));

        var options = Ok(await shop.Send(new GetCompanyOptionsQuery()));
        var messages = options.Messages with
        {
            PaymentReminders = true, RemindDaysBefore = 3, RemindDaysAfter = 3, Statements = MessageSchedule.Weekly,
            ScheduledReports = [new ScheduledReport { Report = FinancialReportKind.TrialBalance, Every = MessageSchedule.Weekly, To = "accountant@example.com" }],
        };
        // Saving checks the options: a RemindDaysAfter of 91 is out of the 0–90 range, and a
        // scheduled report set to Off is refused.
        Assert.Equal("Reminder days must be from 0 to 90.",
            (await shop.Send(new SaveCompanyOptionsCommand(options with { Messages = messages with { RemindDaysAfter = 91 } }))).Error);
        Assert.Equal("Choose weekly or monthly for each scheduled report.", (await shop.Send(new SaveCompanyOptionsCommand(options with
            { Messages = messages with { ScheduledReports = [messages.ScheduledReports[0] with { Every = MessageSchedule.Off }] } }))).Error);
        Ok(await shop.Send(new SaveCompanyOptionsCommand(options with { Messages = messages })));

        // Three mails go out: a reminder and a statement to the customer, and the trial balance to
        // the accountant. The two 2,000.00 invoices make the 4,000.00 totals checked below.
        Assert.Equal(3, Ok(await shop.Send(run)));
        // Bodies come quoted-printable: join the soft line breaks and turn =0A back into new lines.
        var mails = (await received.WaitAsync(TimeSpan.FromSeconds(30))).Select(m => m.Replace("=" + Environment.NewLine, "").Replace("=0A", "\n")).ToList();
        // mails[0] is the reminder, mails[1] the statement and mails[2] the report, in the order
        // the catcher took them.
        Assert.Contains("RCPT TO:<bilal@example.com>", mails[0]);
        Assert.Contains("Subject: Payment due: Test Traders", mails[0]);
        Assert.Contains("RCPT TO:<bilal@example.com>", mails[1]);
        Assert.Contains($"{late.InvoiceNumber}, dated {late.InvoiceDate:dd MMM yyyy}, due {monday.AddDays(-3):dd MMM yyyy}: 2,000.00 left to pay", mails[0]);
        Assert.Contains($"{soon.InvoiceNumber}, dated {soon.InvoiceDate:dd MMM yyyy}, due {monday.AddDays(3):dd MMM yyyy}", mails[0]);
        Assert.Contains("Total: 4,000.00", mails[0]);
        Assert.DoesNotContain(noEmail.InvoiceNumber, string.Concat(mails));
        Assert.Contains("Subject: Statement from Test Traders", mails[1]);
        Assert.Contains($"{soon.InvoiceNumber}  Sales Invoice  Dr 2,000.00  Balance 4,000.00", mails[1]);
        Assert.Contains("Balance owed today: 4,000.00", mails[1]);
        Assert.Contains("RCPT TO:<accountant@example.com>", mails[2]);
        // The report's file name carries the day before the run day, the Sunday that closes the
        // previous week.
        Assert.Contains($"Trial-Balance-{monday.AddDays(-1):yyyy-MM-dd}.csv", mails[2]);
        Assert.EndsWith(": 3 sent, 1 had no email address.", Ok(await shop.Send(new GetAutoMessageResultQuery())));

        // A second run on the same day sends nothing, because the first run's messages are not
        // repeated.
        Assert.Equal(0, Ok(await shop.Send(run)));
        Ok(await shop.Send(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Manager)));
        await shop.Host.SignInAsync("sara@example.com", "Start#2024");
        // Signed in as a manager, the run is refused even for the following week.
        Assert.Equal("Only an administrator can run this.", (await shop.Send(run with { Today = monday.AddDays(7) })).Error);
    }

    [Fact]
    public async Task Alerts_announce_only_what_came_after_the_first_run_and_mail_without_settings_is_reported_unsent()
    {
        await using var shop = await SalesShop.OpenAsync();
        var options = Ok(await shop.Send(new GetCompanyOptionsQuery()));
        Ok(await shop.Send(new SaveCompanyOptionsCommand(options with { Messages = options.Messages with { Alerts = true, PaymentReminders = true, RemindDaysAfter = 1 } })));
        var before = Ok(await shop.Send(shop.Invoice()));
        // This first non-daily run returns 0 and marks where alerts start. The invoice made before
        // it is never announced.
        Assert.Equal(0, Ok(await shop.Send(new RunAutoMessagesCommand(Daily: false))));

        var bilal = Ok(await shop.Send(new CreateCustomerCommand("", "Bilal Stores", Email: "bilal@example.com")));
        var today = DateTime.Today;
        // This invoice is one day overdue, matching RemindDaysAfter = 1, and its customer has an
        // e-mail address, so a reminder is tried and fails because e-mail isn't set up.
        var after = Ok(await shop.Send(shop.Invoice() with { CustomerId = bilal, InvoiceDate = today.AddDays(-1), DueDate = today.AddDays(-1) }));
        // Alerts go by the role held here: Sara made an administrator gets one, Ali switched off here doesn't.
        var sara = Ok(await shop.Send(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Salesman)));
        Ok(await shop.Send(new SetUserAdministratorCommand(sara, true)));
        var ali = Ok(await shop.Send(new CreateUserCommand("ali", "Ali Raza", "ali@example.com", "Start#2024", UserRole.Manager)));
        Ok(await shop.Send(new SetUserActiveCommand(ali, false)));
        // The 2 matches the two notifications checked below; the result line adds the unsent-mail
        // reason.
        Assert.Equal(2, Ok(await shop.Send(new RunAutoMessagesCommand(Daily: true, Today: today))));
        Assert.EndsWith(": 2 sent. Some weren't sent: Email isn't set up yet. Enter the mail server in Email settings.",
            Ok(await shop.Send(new GetAutoMessageResultQuery())));
        var notices = await shop.Db(db => db.UserNotifications.ToListAsync());
        // Notifications go to the signed-up owner and the promoted user only; the switched-off
        // manager gets none.
        Assert.Equal(new[] { shop.Host.Session!.UserId, sara }.Order(), notices.Select(n => n.UserId).Order());
        Assert.All(notices, notice => Assert.Equal($"Sales invoice {after.InvoiceNumber} made: Bilal Stores, 2,000.00", notice.Title));
        // Only invoices made after the first run are announced, so the earlier invoice's number is
        // missing from the body.
        Assert.DoesNotContain(before.InvoiceNumber, notices[0].Body);
    }
}
