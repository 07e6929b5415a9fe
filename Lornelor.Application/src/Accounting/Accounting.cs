/*
 * Declares the data shapes the accounting feature passes around: journal entry and account
 * summaries, a cheque print layout, and the data printed on a cheque. Only ChequePrintData has
 * behaviour; it turns its Amount into words through the invoicing helper.
 */
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting
{
    // ========== DTOs ==========
    public record JournalEntryDto(
        Guid Id,
        string EntryNumber,
        DateTime EntryDate,
        string Description,
        decimal TotalDebit,
        decimal TotalCredit);

    /// <summary>
    /// Callers passing only the first six values get an active, non-group, top-level account with
    /// no parent.
    /// </summary>
    public record AccountDto(
        Guid Id,
        string Code,
        string Name,
        AccountType Type,
        decimal Balance,
        bool IsSystemAccount,
        bool IsGroup = false,
        int Level = 0,
        Guid? ParentId = null,
        bool IsActive = true);

    /// <summary>
    /// The init-only properties let a different cheque format be made with a with-expression that
    /// overrides only the fields that differ.
    /// </summary>
    public sealed record ChequeLayout
    {
        public string Name { get; init; } = "Standard cheque";
        public decimal WidthMm { get; init; } = 203m;
        public decimal HeightMm { get; init; } = 89m;
        public decimal DateX { get; init; } = 158m;
        public decimal DateY { get; init; } = 9m;
        public decimal DateDigitSpacing { get; init; } = 4.6m;
        public decimal PayeeX { get; init; } = 22m;
        public decimal PayeeY { get; init; } = 24m;
        public decimal WordsX { get; init; } = 30m;
        public decimal WordsY { get; init; } = 33m;
        public decimal WordsWidthMm { get; init; } = 115m;
        public decimal AmountX { get; init; } = 160m;
        public decimal AmountY { get; init; } = 37m;
        public decimal FontSize { get; init; } = 11m;
        public bool AccountPayeeOnly { get; init; } = true;
    }

    public sealed record ChequePrintData(
        string Payee,
        decimal Amount,
        DateTime Date)
    {
        /// <summary>
        /// Worked out again on every read. The global-qualified name is needed because the bare
        /// name AmountInWords inside this record means this property.
        /// </summary>
        public string AmountInWords => global::Lornelor.Application.Features.Invoicing.AmountInWords.Rupees(Amount);
    }
}
