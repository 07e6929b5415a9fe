using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Attach an existing document of the given kind to a project by its number,
/// or detach it when Unlink is set.
/// </summary>
public sealed record LinkProjectDocumentCommand(
    Guid ProjectId,
    string Kind,
    string Number,
    bool Unlink = false) : IRequest<Result>;
