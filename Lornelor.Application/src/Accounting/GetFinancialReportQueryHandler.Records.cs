/*
 * Nested types that carry ledger and stock data through the financial report handler. Journal
 * lines are flattened into postings, which party ledgers group. Zero-balance lines are tallied
 * into one summary row instead of being listed.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Parties;
using Lornelor.Shared;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    /// <summary>
    /// Each posting joins a journal entry's header fields with one line's account and amounts.
    /// CostCentreId defaults to null when not given.
    /// </summary>
    private sealed record Posting(
        Guid EntryId,
        string EntryNumber,
        DateTime Date,
        JournalEntryType Type,
        string Description,
        DocumentReferenceType? RefType,
        Guid? RefId,
        string RefNumber,
        Guid AccountId,
        string AccountCode,
        string AccountName,
        decimal Debit,
        decimal Credit,
        string LineNote,
        Guid? CostCentreId = null)
    {
        /// <summary>
        /// A new ReportSource is built from the entry and reference fields on every read.
        /// </summary>
        public ReportSource Source => new(EntryId, EntryNumber, RefType, RefId, RefNumber);

        /// <summary>The entry's date.</summary>
        public DateTime EntryDate => Date;

        /// <summary>Set when the line's account is an income or expense account.</summary>
        public bool InProfitAndLoss { get; init; }
    }

    /// <summary>
    /// One party's side of the ledger.
    /// </summary>
    private sealed record PartyLedger(
        PartyKind Kind, Guid? PartyId, string Code, string Name, IReadOnlyList<Posting> Lines);

    /// <summary>
    /// Totals of the lines with no balance: they are folded into a single summary row.
    /// </summary>
    private sealed class SettledLine
    {
        private int _count;
        /// <summary>
        /// These running totals only grow through Add. AddTo reads them and never resets them.
        /// </summary>
        private decimal _opening, _debit, _credit;

        public void Add(decimal opening, decimal debit, decimal credit)
        {
            // A line whose three amounts are all zero is skipped, so it neither adds to the count
            // nor creates a summary row by itself.
            if (opening == 0m && debit == 0m && credit == 0m) return;
            _count++;
            _opening += opening;
            _debit += debit;
            _credit += credit;
        }

        /// <summary>
        /// Nothing is added when no line was counted. Otherwise one Plain row is added with a
        /// closing column of 0, and the word is pluralised unless the count is 1, so a count of 3
        /// with "account" reads "3 accounts with no balance".
        /// </summary>
        public void AddTo(List<ReportRow> rows, string word)
        {
            if (_count > 0)
                rows.Add(new ReportRow(null, $"{_count} {word}{(_count == 1 ? "" : "s")} with no balance", 0,
                    ReportRowStyle.Plain, [_opening, _debit, _credit, 0m]));
        }
    }

    private sealed record CostedMove(
        Guid ProductId, decimal Quantity, decimal UnitCost, DateTime Date, DateTime CreatedOn, StockTransactionType Type);

    private sealed partial record Movement(
        Guid ProductId,
        string Warehouse,
        StockTransactionType Type,
        decimal Quantity,
        DateTime Date,
        DateTime CreatedOn,
        DocumentReferenceType RefType,
        Guid? RefId,
        string RefNumber,
        string Notes,
        Guid WarehouseId = default,
        decimal UnitCost = 0m);
}
