using System.Reflection;
using System.Text.Json;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Carries out a document that has been held and then approved. The document is read back exactly as
/// it was submitted and re-run, so it takes the same route as a document that was never held.
/// </summary>
internal static class DocumentApprovalRunner
{
    /// <summary>
    /// Runs an approval's document through its own handler.
    ///
    /// The request type is resolved by name from the application's own assembly, and only a request
    /// that needs approval or posts to the books is run; anything else is reported as unreadable.
    /// </summary>
    public static async Task<Result<(Guid Id, string Number)>> RunAsync(
        IMediator mediator, VoucherApproval approval, CancellationToken ct)
    {
        // Only the assembly that defines Result is searched; a missing or unknown type name leaves
        // type null rather than throwing.
        var type = approval.RequestType is null ? null : typeof(Result).Assembly.GetType(approval.RequestType);
        var heldRequest = type is not null && typeof(INeedsApproval).IsAssignableFrom(type);
        var posting = type is not null && typeof(IPostsToBooks).IsAssignableFrom(type);
        // Only requests marked INeedsApproval or IPostsToBooks are deserialized and sent; any
        // other stored type name stops here.
        if (type is null || (!heldRequest && !posting))
        {
            return Result.Failure<(Guid, string)>("The document could not be read back. Reject it and enter it again.");
        }

        object? request;
        try
        {
            request = JsonSerializer.Deserialize(approval.RequestJson, type);
        }
        catch (JsonException)
        {
            // Malformed JSON and a stored JSON null both reach the same unreadable message.
            request = null;
        }
        if (request is null)
        {
            return Result.Failure<(Guid, string)>("The document could not be read back. Reject it and enter it again.");
        }

        // A handler whose response is not a Result is reported as a failed save.
        var result = await mediator.Send(request, ct) as Result;
        if (result is null)
        {
            return Result.Failure<(Guid, string)>("The document could not be saved.");
        }
        if (result.IsFailure)
        {
            return Result.Failure<(Guid, string)>(result.Error);
        }

        // A result without a value still succeeds; it falls back to the approval's own id and number.
        var value = result.GetType().IsGenericType
            ? result.GetType().GetProperty(nameof(Result<object>.Value))!.GetValue(result)
            : null;

        // Each part falls back in order: the value itself, a named property, the approval's
        // target, then the approval id or the document title, e.g. "Sales invoice".
        return Result.Success<(Guid, string)>(
            (Id: value as Guid?
                    ?? Read<Guid?>(value, "Id", "InvoiceId", "VoucherId", "ReceiptId", "CreditNoteId")
                    ?? approval.TargetVoucherId
                    ?? approval.Id,
                Number: value as string
                    ?? Read<string>(value, "DocumentNumber", "InvoiceNumber", "VoucherNumber", "Number")
                    ?? approval.TargetNumber
                    ?? ApprovalDocuments.TitleOf(approval.Document)));
    }

    private static T? Read<T>(object? value, params string[] names)
    {
        if (value is null)
        {
            return default;
        }
        foreach (var name in names)
        {
            // Names are tried in the given order; a missing property, a null or a value of another
            // type moves on to the next name.
            if (value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value) is T found)
            {
                return found;
            }
        }
        return default;
    }
}
