using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>One row of the dry-run preview: which record, its Id, Name, current Code, and the
/// code it will become.</summary>
public sealed record TidyCodeRow(string Kind, Guid Id, string Name, string OldCode, string NewCode);

/// <summary>Request to tidy the codes of customers, suppliers and/or items; commits only when Apply.</summary>
public record TidyCodesCommand(bool Customers, bool Suppliers, bool Items, bool Apply)
    : IRequest<Result<IReadOnlyList<TidyCodeRow>>>;
