/*
 * Describes a request for a batch of printable items, filtered by kind and by optional date and
 * number ranges. The result is a list of rows, and each row works out a running number from its
 * number text.
 */
using System.Text.RegularExpressions;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Printing;

public record PrintBatchItemDto(
    Guid Id,
    bool IsInvoice,
    VoucherKind? VoucherKind,
    string Number,
    DateTime Date,
    string PartyName,
    decimal Amount,
    bool IsCancelled,
    int Attachments = 0)
{
    /// <summary>
    /// Worked out again on each read from Number, so it always follows the current text.
    /// </summary>
    public int RunningNumber => PrintBatch.RunningNumber(Number);

    public bool IsPurchase { get; init; }
}

public record GetPrintBatchQuery(
    PrintBatchKind Kind,
    DateTime? From = null,
    DateTime? To = null,
    int? FromNumber = null,
    int? ToNumber = null,
    bool IncludeCancelled = false) : IRequest<Result<IReadOnlyList<PrintBatchItemDto>>>;

public static class PrintBatch
{
    public static int RunningNumber(string number)
    {
        // Only the first run of digits counts: "AB12-7" gives 12. A null number is treated as
        // empty and yields 0.
        var match = Digits.Match(number ?? string.Empty);
        if (!match.Success)
            return 0;

        // Keeping the last nine digits means the parse cannot overflow an int: "12345678901"
        // becomes 345678901.
        var digits = match.Value.Length <= 9
            ? match.Value
            : match.Value.Substring(match.Value.Length - 9);

        return int.TryParse(digits, out var value) ? value : 0;
    }

    private static readonly Regex Digits = new(@"\d+", RegexOptions.Compiled);
}
