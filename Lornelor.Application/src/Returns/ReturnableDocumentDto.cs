/*
 * Summarises a returnable document; Display builds a one-line label from it, and a null PartyName
 * leaves that segment empty between separators.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Enums;
using MediatR;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Returns;

public record ReturnableDocumentDto(
    Guid Id,
    string Number,
    DateTime Date,
    string? PartyName,
    decimal TotalAmount)
{
    public string Display =>
        $"{Number} · {Date:dd MMM yyyy} · {PartyName} · {TotalAmount:N2}";
}
