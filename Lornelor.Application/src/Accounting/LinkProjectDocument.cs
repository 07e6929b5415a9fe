/*
 * Attaches an invoice or bill to a project's JSON-stored document list, or detaches it, after a
 * permission check and a tenant lookup. The handler loads the company's live project, parses its
 * DocumentsJson into a list, edits that list and writes it back through SetDocuments before
 * saving. Linking resolves the number to one non-cancelled record of the given kind. It then
 * rejects repeats on this project and scans every other live project of the company, so a document
 * is held by at most one.
 */
using System.Text.Json;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Links an existing sales invoice or purchase bill onto a project's Documents, or unlinks it.
/// Matching is exact: the document number must be that number. A document can sit on only one
/// project.
/// </summary>
public record LinkProjectDocumentCommand(Guid ProjectId, string Kind, string Number, bool Unlink = false) : IRequest<Result>;

public sealed class LinkProjectDocumentCommandHandler : IRequestHandler<LinkProjectDocumentCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public LinkProjectDocumentCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(LinkProjectDocumentCommand request, CancellationToken ct)
    {
        // A non-null reply from the guard is the denial message, and it ends the request before
        // any data is read.
        var denied = PermissionGuard.Deny(_currentUser, "CanViewAccounts", "keep projects");
        if (denied != null)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Filtering on CompanyId and IsDeleted stops another company's project, or a deleted one,
        // from being edited.
        var project = await _db.Projects.FirstOrDefaultAsync(
            p => p.Id == request.ProjectId && p.CompanyId == companyId && !p.IsDeleted, ct);
        if (project == null)
            return Result.Failure("Project not found.");

        var docs = ProjectStore.Documents(project.DocumentsJson);
        var number = request.Number.Trim();
        // The user id as text, or the username when there is no id, is stamped on both the
        // document change and the save.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        if (request.Unlink)
        {
            // Unlink matches the kind exactly but the number ignoring case, and it saves and
            // succeeds even when nothing matched.
            docs.RemoveAll(d => d.Kind == request.Kind
                                && string.Equals(d.Number, number, StringComparison.OrdinalIgnoreCase));
            project.SetDocuments(JsonSerializer.Serialize(docs), user);
            await _db.SaveChangesAsync(user, ct);
            return Result.Success();
        }

        // Find the exact record by the user's own number — never a guess.
        ProjectDocument? doc = request.Kind switch
        {
            "Sales invoice" => (await _db.SalesInvoices.AsNoTracking()
                    .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.InvoiceNumber == number
                                && i.Status != DocumentStatus.Cancelled)
                    .Select(i => new ProjectDocument("Sales invoice", i.Id, i.InvoiceNumber, i.InvoiceDate,
                        i.SubTotal - i.DiscountAmount))
                    .FirstOrDefaultAsync(ct)),
            "Purchase bill" => (await _db.PurchaseInvoices.AsNoTracking()
                    .Where(b => b.CompanyId == companyId && !b.IsDeleted && b.DocumentNumber == number
                                && b.Status != DocumentStatus.Cancelled)
                    .Select(b => new ProjectDocument("Purchase bill", b.Id, b.DocumentNumber, b.InvoiceDate,
                        b.SubTotal - b.DiscountAmount + b.FurtherTaxAmount))
                    .FirstOrDefaultAsync(ct)),
            _ => null
        };

        // An unknown kind falls to null in the switch, so it is reported the same way as a missing
        // number. The stored amount is subtotal less discount, plus further tax for bills: for
        // example, 1000 − 100 + 50 = 950.
        if (doc == null)
            return Result.Failure($"No {request.Kind.ToLowerInvariant()} {number}.");
        // Duplicates are compared by record id, not by number.
        if (docs.Any(d => d.Id == doc.Id))
            return Result.Failure($"{number} is on this project already.");

        // And claimed by only one project — a second would mean double counting its cost and money.
        var other = await _db.Projects.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.Id != project.Id)
            .Select(p => new { p.Code, p.DocumentsJson })
            .ToListAsync(ct);
        // The filter runs after loading because the ids sit inside each project's serialized text,
        // which is parsed here one project at a time.
        var taken = other.FirstOrDefault(p => ProjectStore.Documents(p.DocumentsJson).Any(d => d.Id == doc.Id));
        if (taken != null)
            return Result.Failure($"{number} is on project {taken.Code}.");

        docs.Add(doc);
        // The list is re-sorted by document date on every link, so the stored order stays
        // chronological.
        project.SetDocuments(JsonSerializer.Serialize(docs.OrderBy(d => d.Date).ToList()), user);
        await _db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
