/*
 * Defines immutable records that carry a saved sales note, with its party, source document, totals
 * and numbered item lines.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// One item line of a note; ProductId is optional and stays Guid.Empty when not passed.
/// </summary>
public sealed record SavedNoteLineDto(
    int No,
    string Code,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Total,
    string Unit,
    string HsCode,
    Guid ProductId = default);

/// <summary>
/// Whole note; PartyId defaults to Guid.Empty, SourceId to null and CanEdit to false when not
/// passed.
/// </summary>
public sealed record SavedNoteDto(
    SavedNoteKind Kind,
    string Number,
    DateTime Date,
    string PartyName,
    string PartyCode,
    string PartyPhone,
    string PartyEmail,
    IReadOnlyList<SavedNoteLineDto> Lines,
    decimal SubTotal,
    decimal Tax,
    decimal Total,
    string Reason,
    string Memo,
    string SourceNumber,
    DateTime? SourceDate,
    string SourceFbrNumber,
    string Reference,
    bool IsCancelled,
    Guid PartyId = default,
    Guid? SourceId = null,
    bool CanEdit = false);
