using System.Net;
using System.Text;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// The emails LORNELOR itself sends (codes and invitations), each as plain text and HTML with the
/// same words.
/// </summary>
public static class LornelorEmails
{
    /// <summary>
    /// A 6-digit code email: a greeting, why it was sent, the code, how long it works and a closing
    /// note.
    /// </summary>
    public static LornelorEmail Code(string subject, string? greetingName, string intro, string code,
        int minutesValid, string footerNote)
    {
        var hello = Greeting(greetingName);
        var lasts = $"The code works for {minutesValid} minutes.";

        var text = new StringBuilder()
            .AppendLine(hello).AppendLine()
            .AppendLine(intro).AppendLine()
            .AppendLine($"    {code}").AppendLine()
            .AppendLine(lasts).AppendLine()
            .AppendLine(footerNote).AppendLine()
            .Append("LORNELOR Business")
            .ToString();

        var html = new StringBuilder()
            .Append("<p>").Append(Html(hello)).Append("</p>")
            .Append("<p>").Append(Html(intro)).Append("</p>")
            .Append("<p style=\"font-size:24px;font-weight:bold;letter-spacing:4px\">").Append(Html(code)).Append("</p>")
            .Append("<p>").Append(Html(lasts)).Append("</p>")
            .Append("<p style=\"color:#666\">").Append(Html(footerNote)).Append("</p>")
            .Append("<p>LORNELOR Business</p>")
            .ToString();

        return new LornelorEmail(subject, text, html);
    }

    /// <summary>
    /// An invitation to join a group's businesses: who invited them, to which businesses, the code
    /// for someone new to LORNELOR, how many days it stays open and, when there is one, the download
    /// link.
    /// </summary>
    public static LornelorEmail Invitation(string? fullName, string invitedBy, string group,
        IReadOnlyList<string> businessNames, bool isVisiting, string code, int daysOpen, string? downloadUrl)
    {
        var subject = $"{invitedBy} invited you to {group} on LORNELOR Business";
        var hello = Greeting(fullName);
        var where = businessNames.Count == 0 ? group : string.Join(", ", businessNames);
        var offer = $"{invitedBy} invited you to work in {where} on LORNELOR Business"
                    + (isVisiting ? " as a visitor, for a limited time." : ".");
        var how = "Already on LORNELOR with this email? Sign in: the invitation is waiting for you there. "
                  + "New to LORNELOR? Choose \"I have an invitation code\" and type this code with this email:";
        var lasts = $"The invitation is open for {daysOpen} days.";
        var download = string.IsNullOrWhiteSpace(downloadUrl) ? null : $"Get LORNELOR Business: {downloadUrl}";

        var text = new StringBuilder()
            .AppendLine(hello).AppendLine()
            .AppendLine(offer).AppendLine()
            .AppendLine(how).AppendLine()
            .AppendLine($"    {code}").AppendLine()
            .AppendLine(lasts).AppendLine();
        if (download is not null) text.AppendLine(download).AppendLine();
        text.Append("If you weren't expecting this, ignore this email: nothing happens without the code.");

        var html = new StringBuilder()
            .Append("<p>").Append(Html(hello)).Append("</p>")
            .Append("<p>").Append(Html(offer)).Append("</p>")
            .Append("<p>").Append(Html(how)).Append("</p>")
            .Append("<p style=\"font-size:24px;font-weight:bold;letter-spacing:4px\">").Append(Html(code)).Append("</p>")
            .Append("<p>").Append(Html(lasts)).Append("</p>");
        if (downloadUrl is not null && download is not null)
            html.Append("<p><a href=\"").Append(Html(downloadUrl)).Append("\">Get LORNELOR Business</a></p>");
        html.Append("<p style=\"color:#666\">If you weren't expecting this, ignore this email: nothing happens without the code.</p>");

        return new LornelorEmail(subject, text.ToString(), html.ToString());
    }

    private static string Greeting(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Hello," : $"Hello {name.Trim()},";

    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
