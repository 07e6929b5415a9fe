using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// Sends a finished document — an invoice, a purchase order or a bill — on to a colleague to
/// check.
/// </summary>
public sealed record SendForVerificationCommand(
    string DocumentKind,
    string Route,
    Guid RecordId,
    string DocumentNumber,
    decimal Amount,
    Guid ToUserId,
    string Note,
    DateTime? DueOn = null) : IRequest<Result<Guid>>;
