using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using DomainVoucher = Lornelor.Domain.Entities.Voucher;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>One settlement row — which bill and how much of the payment/refund goes against it.</summary>
public record VoucherAllocationInput(Guid InvoiceId, decimal Amount);

/// <summary>
/// Advance split leg — the counterparty account plus its own amount.
/// </summary>
public record VoucherSplitInput(Guid AccountId, decimal Amount, string? Narration = null,
    Guid? CostCentreId = null);

/// <summary>
/// One journal leg — a debit or a credit on any account.
/// </summary>
public record VoucherJournalLineInput(Guid AccountId, decimal Debit, decimal Credit,
    string? Narration = null, Guid? CostCentreId = null);
