using System;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Where one report amount came from: the source journal entry, plus the referenced
/// document's type, id and number when there is one.
/// </summary>
public record ReportSource(
    Guid EntryId,
    string EntryNumber,
    DocumentReferenceType? Type,
    Guid? Id,
    string? Number);
