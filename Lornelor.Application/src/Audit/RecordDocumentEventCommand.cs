/*
 * Writes one audit entry under the Documents module when a document is printed, or downloaded or
 * shared, using the request's kind as entity type and its number in the message. It returns
 * success once the log call completes.
 */
using MediatR;

using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Audit;

/// <summary>Record that a document was printed or shared/downloaded.</summary>
public sealed record RecordDocumentEventCommand(Guid DocumentId, string Kind, string Number,
    bool Printed) : IRequest<Result>;

public sealed class RecordDocumentEventCommandHandler
    : IRequestHandler<RecordDocumentEventCommand, Result>
{
    private readonly IAuditService _audit;
    public RecordDocumentEventCommandHandler(IAuditService audit) => _audit = audit;

    public async Task<Result> Handle(RecordDocumentEventCommand request, CancellationToken ct)
    {
        // Printed picks both action and wording: Number INV-7 with Printed false logs Exported
        // with the message "INV-7 downloaded or shared".
        await _audit.LogAsync(
            module: "Documents",
            entityType: request.Kind,
            entityId: request.DocumentId,
            action: request.Printed ? AuditAction.Printed : AuditAction.Exported,
            message: $"{request.Number} {(request.Printed ? "printed" : "downloaded or shared")}",
            ct: ct);
        return Result.Success();
    }
}
