/*
 * Builds the import preview for a batch of customer or supplier rows. It loads the company's live
 * parties and the net opening balance already posted against each one on the control account, then
 * checks every row for empty or repeated names and codes, format problems, credit limit, opening
 * and registration. A row is matched to an existing party by code, or by exact name among active
 * parties when it has no code, and is marked Skip, Update or Ready. Update and Ready rows get a
 * Run delegate that does the write later in its own context, so building the plan only reads.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Import;

internal sealed partial class ImportPlanner
{
	public async Task BuildPartyPlan(ImportPlan plan, List<(int Row, RowValues V)> rows, bool customers, CancellationToken ct)
	{
		var existing = customers
			? await _db.Customers.AsNoTracking().Where(c => c.CompanyId == _companyId && !c.IsDeleted)
				.Select(c => new PartyRecord(c.Id, c.Code, c.Name, c.Phone, c.Email, c.Address, c.NTNCNIC, c.Province,
					c.RegistrationType, c.SalesTaxRegistrationNo, c.Cnic, c.City, c.CreditLimit, c.IsActive)).ToListAsync(ct)
			: await _db.Suppliers.AsNoTracking().Where(s => s.CompanyId == _companyId && !s.IsDeleted)
				.Select(s => new PartyRecord(s.Id, s.Code, s.Name, s.Phone, s.Email, s.Address, s.NTNCNIC, s.Province,
					s.RegistrationType, s.SalesTaxRegistrationNo, s.Cnic, s.City, s.CreditLimit, s.IsActive)).ToListAsync(ct);
		// The suggester gets this set, and codes given by new rows are added to it further down.
		var takenCodes = existing.Select(p => p.Code).ToHashSet();
		var prefix = customers ? "CUST" : "SUP";
		// Suggested numbering starts after the live count: 12 live customers gives 13.
		var next = existing.Count + 1;
		var suggester = new PartySuggester(prefix, next, takenCodes);

		// Each map holds the first row that used a name or code, so a later duplicate can point
		// back to it.
		var namesSeen = new Dictionary<string, int>();
		var codesSeen = new Dictionary<string, int>();
		var kind = customers ? PartyKind.Customer : PartyKind.Supplier;
		var noun = customers ? "customer" : "supplier";
		// The control account whose lines carry the party's opening balance.
		var control = customers ? "1103001" : "2101001";

		// Net opening balance already posted for each existing party.
		var hasOpening = (await _db.JournalEntries.AsNoTracking()
				.Join(_db.JournalEntryLines.AsNoTracking(), e => e.Id, l => l.JournalEntryId,
					(e, l) => new { e, l })
				.Where(x => x.e.CompanyId == _companyId && !x.e.IsDeleted
					&& x.e.EntryType == JournalEntryType.OpeningBalance
					&& x.e.ReferenceId != null
					&& x.l.AccountCode == control)
				.Select(x => new { ReferenceId = x.e.ReferenceId, Net = x.l.DebitAmount - x.l.CreditAmount })
				.ToListAsync(ct))
			.GroupBy(x => x.ReferenceId!.Value)
			.ToDictionary(g => g.Key, g => g.Sum(x => x.Net));

		foreach (var (row, v) in rows)
		{
			var issues = new List<string>();
			var name = v.Get("name");
			var code = v.Get("code");

			if (name.Length == 0)
				issues.Add("Name is empty.");
			// Only the first occurrence is recorded, so a third copy still points to the first
			// row.
			if (name.Length > 0 && namesSeen.TryGetValue(Key(name), out var earlierName))
				issues.Add($"The same name is on row {earlierName}.");
			else if (name.Length > 0)
				namesSeen[Key(name)] = row;
			if (code.Length > 0 && codesSeen.TryGetValue(Key(code), out var earlierCode))
				issues.Add($"The same code is on row {earlierCode}.");
			else if (code.Length > 0)
				codesSeen[Key(code)] = row;

			// Each format check yields a message for a bad value and null otherwise; nulls are
			// dropped.
			foreach (var issue in (string?[])
				[ImportFormats.Email(v.Get("email")), ImportFormats.Ntn(v.Get("ntn")), ImportFormats.Cnic(v.Get("cnic")),
					ImportFormats.Strn(v.Get("strn"))])
				if (issue != null)
					issues.Add(issue);

			var limit = Number(v, "creditlimit", "Credit limit", issues);

			var opening = Opening(v, customers, issues);
			var registration = Registration(v.Get("registration"), issues);

			// Which of the business's own parties is this? Code first, then exact name.
			var match = code.Length > 0
				? existing.FirstOrDefault(p => p.Code == code)
				: existing.FirstOrDefault(p => p.IsActive && p.Name == name);

			// When the file gives no code, the label uses the matched party's code.
			var row_ = Row(row, ((code.Length > 0 ? code : match?.Code) + " " + name).Trim(), issues);
			plan.Rows.Add(row_);
			// Error rows stay in the plan for display but get no Run.
			if (row_.Status == ImportRowStatus.Error)
				continue;
			// An opening of (0, 0) posts nothing.
			row_.Posts = opening is { } o && o != (0, 0);

			if (match != null)
			{
				if (_existing == ExistingRecords.Skip)
				{
					row_.Status = ImportRowStatus.Skip;
					row_.Message = $"Already in LORNELOR as {match.Code} {match.Name}.";
					continue;
				}

				row_.Status = ImportRowStatus.Update;
				var had = hasOpening.GetValueOrDefault(match.Id);
				var stated = opening != null;
				// With no opening stated, net equals had, so nothing posts. A stated (1000, 0)
				// against 1000 already posted is also cleared as no change.
				var net = opening is { } on ? on.Item1 - on.Item2 : had;
				if (net == had)
					opening = null;
				row_.Posts = opening != null;

				// A registration from the file wins. For customers with none stored, a default is
				// derived from the file's STRN and NTN, falling back to stored ones. Suppliers
				// keep the stored value.
				var registrationToWrite = registration
					?? (customers && string.IsNullOrWhiteSpace(match.RegistrationType)
						? DefaultRegistration(v.OrNull("strn") ?? match.Strn, v.OrNull("ntn") ?? match.Ntn)
						: match.RegistrationType);

				row_.Message = $"Updates {match.Code} {match.Name}."
				               + (!stated ? "" : net == had ? $" Opening balance {NetLabel(had)}: no change." : $" Opening balance {NetLabel(had)} → {NetLabel(net)}.")
				               + (registrationToWrite != match.RegistrationType && customers ? $" {registrationToWrite}." : "");
				// This runs later in its own context, through the same command the edit screen
				// saves with, which reads the record again: the party may have been deleted since the preview.
				row_.Run = ctx => UpdatePartyAsync(ctx, match, v, kind, customers, name, limit, registration, registrationToWrite, opening);
				continue;
			}

			// A code from the file is used as given; otherwise the suggester supplies one.
			var newCode = code.Length > 0 ? code : suggester.Next();
			if (code.Length > 0) takenCodes.Add(Key(code));
			row_.Status = ImportRowStatus.Ready;
			var newRegistration = registration ?? (customers ? DefaultRegistration(v.OrNull("strn"), v.OrNull("ntn")) : null);
			// The opening shows as a debit when its first amount is positive, otherwise as a
			// credit.
			row_.Message = $"New {noun} {newCode}"
			               + (newRegistration is null ? "." : $" ({newRegistration}).")
			               + (row_.Posts ? $" Opening {(opening!.Value.Item1 > 0 ? $"{opening.Value.Item1:N2} Dr" : $"{opening.Value.Item2:N2} Cr")}." : "");
			row_.Run = async ctx =>
			{
				// Checked again at run time, because the code may have been taken after the
				// preview.
				var duplicate = customers
					? await ctx.Db.Customers.AnyAsync(c => c.CompanyId == _companyId && c.Code == newCode && !c.IsDeleted)
					: await ctx.Db.Suppliers.AnyAsync(s => s.CompanyId == _companyId && s.Code == newCode && !s.IsDeleted);
				if (duplicate)
					return $"Row {row}: a {noun} named {newCode} already exists now. Preview the file again.";

				return await CreatePartyAsync(ctx, row_, v, kind, customers, newCode, name, limit, newRegistration, opening);
			};
		}
	}
}
