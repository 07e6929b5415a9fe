/*
 * Records for recurring-invoice settings: an input whose optional fields have defaults, and a DTO
 * that reports the current state.
 */
using MediatR;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Only Enabled is required; callers that leave the rest out get monthly frequency, no
/// auto-confirm, and no next-run or end date.
/// </summary>
public sealed record RecurringInvoiceInput(
    bool Enabled,
    RecurringFrequency Frequency = RecurringFrequency.Monthly,
    bool AutoConfirm = false,
    DateTime? NextRunOn = null,
    DateTime? EndOn = null);

/// <summary>Current recurring-invoice state.</summary>
public sealed record RecurringInvoiceSettingsDto(
    bool Enabled,
    RecurringFrequency Frequency,
    bool AutoConfirm,
    DateTime? NextRunOn,
    DateTime? EndOn);
