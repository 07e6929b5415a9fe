using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Which invoice, payment, voucher or return an entry line came from — the pair the
/// drill-down page navigates with.
/// </summary>
public record EntryDocumentDto(DocumentReferenceType Type, Guid Id);

/// <summary>Resolve an entry-view line to the record it was created from.</summary>
public record GetEntryDocumentQuery(DocumentReferenceType Type, Guid Id)
    : IRequest<Result<EntryDocumentDto>>;
