/*
 * Builds a fixed-asset movement schedule for one company and period. It produces a row for each
 * cost sub-account under 1201, paired with its accumulated-depreciation account under 1202, then
 * rows for unpaired 1202 accounts, then a total. Opening balances come from NetsAsync as of the
 * day before the period, and period movements come from journal lines of non-deleted entries. Each
 * row has ten columns: cost movement, a rate, depreciation movement and net book value.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.FixedAssets;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
	: IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
	private async Task<List<ReportRow>> AssetBlockAsync(Guid companyId, DateTime from, DateTime to,
		List<(FixedAssetGroup Group, decimal DepreciationRate, int UsefulLifeYears)> rates, CancellationToken ct)
	{
		var costIds = Under(new[] { "1201" });
		var accumulatedIds = Under(new[] { "1202" });
		var all = costIds.Concat(accumulatedIds).ToList();

		// Nets run up to the day before from, so the period lines loaded next are not counted in
		// the opening.
		var opening = await NetsAsync(companyId, null, from.AddDays(-1), false, ct);
		var lines = await _context.JournalEntryLines.AsNoTracking()
			.Join(_context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
			.Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted
				&& x.e.EntryDate >= from && x.e.EntryDate <= to
				&& all.Contains(x.l.AccountId))
			.Select(x => new { x.l.JournalEntryId, x.l.AccountId, x.l.DebitAmount, x.l.CreditAmount })
			.ToListAsync(ct);

		// Any entry crediting a cost account counts as a disposal, so accumulated-depreciation
		// debits in that entry are treated as depreciation removed, not as a reversed charge.
		var disposalEntries = lines.Where(l => costIds.Contains(l.AccountId) && l.CreditAmount > 0)
			.Select(l => l.JournalEntryId).ToHashSet();
		var rows = new List<ReportRow>();
		// There is one running total per column, and each starts null. Index 4 holds the rate,
		// which is never summed, so it stays null.
		var totals = new decimal?[10];
		var pairedAccumulated = new HashSet<Guid>();

		void AddRow(string code, string name, Guid? costId, Guid? accumulatedId, decimal? rate)
		{
			// Cost runs debit-positive and depreciation credit-positive. Credits to the cost account
			// are disposals; debits to the accumulated account are the depreciation taken off with them.
			decimal Net(Guid? id) => id is { } i ? opening.GetValueOrDefault(i) : 0m;
			var costLines = lines.Where(l => l.AccountId == costId).ToList();
			var accumulatedLines = lines.Where(l => l.AccountId == accumulatedId).ToList();
			var costOpening = Net(costId);
			var additions = costLines.Sum(l => l.DebitAmount);
			var disposals = costLines.Sum(l => l.CreditAmount);
			var costClosing = costOpening + additions - disposals;
			// The net is negated so depreciation reads credit-positive, for example a net of -500
			// becomes an opening of 500.
			var depreciationOpening = -Net(accumulatedId);
			var charge = accumulatedLines.Sum(l => l.CreditAmount);
			var onDisposals = accumulatedLines.Where(l => disposalEntries.Contains(l.JournalEntryId)).Sum(l => l.DebitAmount);
			// Any other debit to accumulated depreciation (an undone charge) reduces the charge.
			charge -= accumulatedLines.Where(l => !disposalEntries.Contains(l.JournalEntryId)).Sum(l => l.DebitAmount);
			var depreciationClosing = depreciationOpening + charge - onDisposals;
			var values = new decimal?[]
			{
				costOpening, additions, disposals, costClosing, rate,
				depreciationOpening, charge, onDisposals, depreciationClosing, costClosing - depreciationClosing,
			};
			for (var i = 0; i < values.Length; i++)
				if (i != 4) totals[i] = (totals[i] ?? 0m) + values[i];
			rows.Add(new ReportRow(
				code, name, 0, ReportRowStyle.Header,
				values, AccountId: costId ?? accumulatedId,
				OpensReport: FinancialReportKind.Ledger));
		}

		foreach (var cost in _accounts
			.Where(a => a.Code.StartsWith("1201") && a.Code.Length > 4 && ChartRules.IsDebitNormal(a.AccountType))
			.OrderBy(a => a.Code, StringComparer.Ordinal))
		{
			var group = Enum.GetValues<FixedAssetGroup>()
				.Where(g => FixedAssetGroups.AccountCode(g) == cost.Code)
				.Cast<FixedAssetGroup?>()
				.FirstOrDefault();
			// For code 1201005 the suffix is 005, which pairs it with account 1202005 if that
			// exists.
			var suffix = cost.Code.Length >= 3 ? cost.Code[^3..] : cost.Code;
			var accumulated = _accounts.FirstOrDefault(a => a.Code == "1202" + suffix);
			if (accumulated is not null)
				pairedAccumulated.Add(accumulated.Id);
			// A positive stated rate is used as is, otherwise 100 divided by useful life: 8 years
			// gives 12.5. A non-positive life keeps the stated rate.
			var pair = group is null ? new List<decimal>() : rates
				.Where(r => r.Group == group).Select(r => r.DepreciationRate > 0 || r.UsefulLifeYears <= 0 ? r.DepreciationRate : Math.Round(100m / r.UsefulLifeYears, 2)).Distinct().ToList();
			// The rate is shown only when exactly one distinct rate applies. No group or
			// conflicting rates leave it blank.
			var single = pair.Count == 1 ? pair[0] : (decimal?)null;

			AddRow(cost.Code, cost.Name, cost.Id, accumulated?.Id, single);
		}

		// Accumulated accounts with no cost partner still get a row, with zero cost columns and no
		// rate.
		foreach (var cut in _accounts
			.Where(a => a.Code.StartsWith("1202") && a.Code.Length > 4 && !pairedAccumulated.Contains(a.Id))
			.OrderBy(a => a.Code, StringComparer.Ordinal))
		{
			AddRow(cut.Code, cut.Name, null, cut.Id, null);
		}

		rows.Add(new ReportRow(null, "Total", 0, ReportRowStyle.Total, totals));
		return rows;
	}
}
