namespace Lornelor.Application.Features.Printing;

/// <summary>Pure rendering rules for outbound document emails.</summary>
public static class EmailDocument
{
    public const int MaxBase64Length = 14_000_000; // mirrors the validator

    /// <summary>
    /// The email subject from the company template: {number} (or the settings' {no} and
    /// {invoice}) → document no, {company} → company display name, {customer} → counterparty.
    /// Line breaks and tabs are removed.
    /// </summary>
    public static string SubjectFrom(string template, string number, string company, string? customer)
    {
        // Placeholders match in any case; a missing customer becomes empty text.
        var subject = template
            .Replace("{number}", number, StringComparison.OrdinalIgnoreCase)
            .Replace("{no}", number, StringComparison.OrdinalIgnoreCase)
            .Replace("{invoice}", number, StringComparison.OrdinalIgnoreCase)
            .Replace("{company}", company, StringComparison.OrdinalIgnoreCase)
            .Replace("{customer}", customer ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        // Each run of line breaks and tabs becomes one space, e.g. "Invoice
        // {number}\r\n\r\nThanks" gives "Invoice 42 Thanks".
        return string.Join(' ', subject.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
    }
}
