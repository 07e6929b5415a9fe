namespace Lornelor.Application.Features.Documents;

/// <summary>
/// How a document's code (a journal, invoice or voucher number) is written where another document
/// refers to it: without stray spaces, in upper case.
/// </summary>
public static class CompanyCodes
{
    public static string Format(string? code)
        => string.Join(' ', (code ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
