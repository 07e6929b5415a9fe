using System.Text.Json;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Reads FBR's reply to an invoice post.
/// FBR does not always send <c>validationResponse.statusCode</c> as the string "00":
/// it may arrive as a number, and the invoice-level code inside
/// <c>invoiceStatuses[]</c> can differ from the header verdict. Rules:
/// <list type="bullet">
/// <item>Accepted only if the header verdict is Valid/"00" AND no invoice line
/// carries an error;</item>
/// <item>Everything else is rejected with the reasons FBR gave, quoting the wire
/// values so the user sees exactly what FBR replied.</item>
/// </list>
/// </summary>
public static class FbrInvoiceResponseParser
{
    public const string SuccessStatusCode = "00";
    public const string SuccessStatus = "Valid";

    public static Result<FbrInvoicePostResult> Parse(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return Result.Failure<FbrInvoicePostResult>("FBR returned an empty response.");
        }

        JsonDocument document;

        try
        {
            // Trailing commas such as {"a":1,} are tolerated; any other malformed JSON throws
            // JsonException and becomes a rejection below.
            document = JsonDocument.Parse(responseBody, new JsonDocumentOptions { AllowTrailingCommas = true });
        }
        catch (JsonException)
        {
            return Result.Failure<FbrInvoicePostResult>("FBR sent a response that LORNELOR could not read. The invoice was not accepted.");
        }

        // Every return path yields strings copied out of the document, so no JsonElement outlives
        // this dispose.
        using (document)
        {
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return Result.Failure<FbrInvoicePostResult>("FBR sent an unexpected response. The invoice was not accepted.");
            }

            if (!TryGetProperty(root, "validationResponse", out var validation) || validation.ValueKind != JsonValueKind.Object)
            {
                return Result.Failure<FbrInvoicePostResult>("FBR did not confirm the invoice. It was not accepted.");
            }

            // Read as text so that the string "00" and the number 0 can both be compared.
            var statusCode = ReadStatusCode(validation, "statusCode");
            var status = ReadString(validation, "status");
            var error = ReadString(validation, "error");
            var lineErrors = ReadLineErrors(validation);

            // Reject if the header verdict is not a bare success OR any line-level
            // invoice status says invalid. Quote the wire values so the user sees
            // exactly what FBR replied (missing code shown explicitly).
            if (!IsValid(statusCode, status) || lineErrors.Count > 0)
            {
                var reasons = new List<string>();

                if (!string.IsNullOrWhiteSpace(error))
                {
                    reasons.Add(error.Trim());
                }

                reasons.AddRange(lineErrors);

                if (reasons.Count == 0)
                {
                    // Used only when FBR gave no error text. For example, status "Invalid" with
                    // code "01" gives "Invalid (code 01)", and an absent code shows as
                    // "(missing)".
                    reasons.Add(string.IsNullOrWhiteSpace(status)
                        ? $"status code {statusCode ?? "(missing)"}"
                        : $"{status} (code {statusCode ?? "(missing)"})");
                }

                return Result.Failure<FbrInvoicePostResult>($"FBR rejected the invoice: {string.Join(" ", reasons)}");
            }

            // The top-level invoiceNumber wins; the line items are consulted only when it is
            // absent or null.
            var invoiceNumber = ReadString(root, "invoiceNumber") ?? InvoiceNumberFromItems(validation);

            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                return Result.Failure<FbrInvoicePostResult>(
                    "FBR marked the invoice valid but sent no FBR invoice number, so LORNELOR could not record it. " +
                    "FBR may still have it: check IRIS before posting it again. " +
                    "FBR's full reply is in the LORNELOR logs folder (fbr-<date>.log).");
            }

            // dated is null when absent or blank; the raw body is kept for the record.
            return Result.Success(new FbrInvoicePostResult(
                invoiceNumber.Trim(),
                NullIfEmpty(ReadString(root, "dated")),
                responseBody));
        }
    }

    /// <summary>
    /// Both parts must hold: code "00" with a missing status is not valid. Status is matched
    /// ignoring case, so "valid" passes.
    /// </summary>
    private static bool IsValid(string? statusCode, string? status) =>
        IsSuccessCode(statusCode) && string.Equals(status, SuccessStatus, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "0" is the raw text of a numeric 0.
    /// </summary>
    private static bool IsSuccessCode(string? statusCode) =>
        statusCode == SuccessStatusCode || statusCode == "0";

    private static List<string> ReadLineErrors(JsonElement validation)
    {
        var errors = new List<string>();

        // A missing or non-array invoiceStatuses yields no line errors, leaving the header verdict
        // to decide alone.
        if (!TryGetProperty(validation, "invoiceStatuses", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return errors;
        }

        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var statusCode = ReadStatusCode(item, "statusCode");
            var status = ReadString(item, "status");
            var error = ReadString(item, "error");
            var errorCode = ReadString(item, "errorCode");

            // A line counts as failed if its own verdict fails, or if it carries error text even
            // alongside a success code.
            if (!IsValid(statusCode, status) || !string.IsNullOrWhiteSpace(error))
            {
                // Without itemSNo the line shows as "?". errorCode "X" and error "Y" give "Item 2:
                // X Y".
                var line = ReadString(item, "itemSNo") ?? "?";
                var detail = string.Join(" ",
                    new[] { errorCode, error }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim()));

                if (string.IsNullOrWhiteSpace(detail))
                {
                    detail = $"{status ?? "Invalid"} (code {statusCode ?? "(missing)"})";
                }

                errors.Add($"Item {line}: {detail}");
            }
        }

        return errors;
    }

    /// <summary>
    /// FBR’s validationResponse sometimes omits the top-level fiscal <c>invoiceNumber</c>
    /// while still returning per-line <c>invoiceNo</c> values; use the first of them.
    /// </summary>
    private static string? InvoiceNumberFromItems(JsonElement validation)
    {
        if (!TryGetProperty(validation, "invoiceStatuses", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The first line with a non-blank invoiceNo decides; later lines are not read.
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var fromItem = NullIfEmpty(ReadString(item, "invoiceNo"));

            if (fromItem is null)
            {
                continue;
            }

            // Per-line invoiceNo may carry a "-<line>" suffix; keep the bare fiscal number.
            var dash = fromItem.LastIndexOf('-');

            // "1234-1" becomes "1234"; "1234-" also becomes "1234", since All is true on an empty
            // tail. "AB-CD" and "-5" are kept whole.
            return dash > 0 && fromItem[(dash + 1)..].All(char.IsDigit)
                ? fromItem[..dash]
                : fromItem;
        }

        return null;
    }

    private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        // An exact match is tried first. The fallback scan returns the first name that matches
        // after trimming and ignoring case.
        if (obj.TryGetProperty(name, out value))
        {
            return true;
        }

        // FBR's keys can carry stray whitespace or odd case, e.g. "statusCode ".
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    // statusCode is a *code* field: compare and report it as text. FBR may send
    // it as the string "00" or as the number 0.
    private static string? ReadStatusCode(JsonElement obj, string name)
    {
        if (!TryGetProperty(obj, name, out var value))
        {
            return null;
        }

        // Numbers keep their raw text, so 0 reads as "0", not "00". Other kinds, such as true,
        // fall back to ToString.
        return value.ValueKind switch
        {
            JsonValueKind.String => NullIfEmpty(value.GetString()),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.Null => null,
            _ => NullIfEmpty(value.ToString()),
        };
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        if (!TryGetProperty(obj, name, out var value))
        {
            return null;
        }

        // Unlike ReadStatusCode, strings here are neither trimmed nor blanked; callers wrap this
        // in NullIfEmpty where that matters.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            JsonValueKind.Number => value.GetRawText(),
            _ => value.ToString(),
        };
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
