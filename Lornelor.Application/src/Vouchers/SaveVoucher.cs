/*
 * Declares immutable positional records that carry voucher data: account splits with optional cost
 * centre, open documents with their amounts, and the result of a save, whose approval flag
 * defaults to false.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.ValueObjects;
using FluentValidation;

namespace Lornelor.Application.Features.Vouchers;

// ─── Request DTOs ──────────────────────────────────────────────────────────

public record VoucherSplitDto(
    Guid AccountId,
    string AccountCode,
    string AccountName,
    decimal Amount,
    string Narration,
    Guid? CostCentreId = null);

/// <summary>
/// BalanceDue is stored as given, not computed or checked against TotalAmount minus PaidAmount, so
/// callers must supply consistent values; IsOpeningBalance is false unless passed.
/// </summary>
public record VoucherOpenDocumentDto(
    Guid Id,
    string DocumentNumber,
    DateTime DocumentDate,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal BalanceDue,
    bool IsOpeningBalance = false);

// ─── Result ────────────────────────────────────────────────────────────────

public record SaveVoucherResult(
    Guid VoucherId,
    string VoucherNumber,
    Guid JournalEntryId,
    decimal Amount,
    bool WasModified,
    bool PendingApproval = false);
