/*
 * Builds a draft sales invoice from a typed sentence with one AI call. Handle checks the
 * permission, the company, the prompt length, the AI setup and a default warehouse, and loads up
 * to 300 active customers and 500 active items ordered by name. It then spends one use of the
 * company's AI allowance and sends those lists, the sentence and a JSON schema. The answer is
 * parsed into DraftAnswer, Find matches each code back to a record, and the lines go to
 * CreateFullSalesInvoiceCommand with SaveAsDraft set. The draft's number and a summary message
 * come back.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Purchases;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Turns a typed sentence ("2 boxes of tea for Ali Traders") into a saved draft sales invoice.
/// The AI model reads the sentence against the business's own customers and items and answers
/// in a fixed JSON shape; the answer is matched back to real records here and saved through the
/// ordinary draft path (<see cref="CreateFullSalesInvoiceCommand"/> with SaveAsDraft), so nothing
/// is posted and the user reviews the draft before confirming it. Each prompt spends one call
/// of the business's AI budget.
/// </summary>
public sealed class CreateInvoiceDraftFromPromptCommandHandler
    : IRequestHandler<CreateInvoiceDraftFromPromptCommand, Result<CreateInvoiceDraftFromPromptResult>>
{
    /// <summary>
    /// Longer prompts are refused before any allowance is spent.
    /// </summary>
    private const int MaxPromptLength = 1000;
    /// <summary>
    /// Only this many active customers, and MaxItems items, taken first by name, are sent to the
    /// model and matched back; a record beyond them reads as not found.
    /// </summary>
    private const int MaxCustomers = 300;
    private const int MaxItems = 500;

    /// <summary>
    /// Sent with every call; the user prompt carries the lists and the sentence.
    /// </summary>
    private const string SystemPrompt =
        "You turn a shopkeeper's sentence into a sales invoice draft. " +
        "Pick the customer and the items only from the lists given, copying their code exactly. " +
        "Quantities are numbers of the item's own unit. Give a unit price only when the sentence states one. " +
        "If the sentence names no customer, leave customerCode empty.";

    /// <summary>The JSON shape the model must answer in.</summary>
    private static readonly IReadOnlyDictionary<string, JsonElement> Schema = BuildSchema("""
        {
          "type": "object",
          "properties": {
            "customerCode": { "type": "string" },
            "lines": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "itemCode": { "type": "string" },
                  "quantity": { "type": "number" },
                  "unitPrice": { "type": ["number", "null"] }
                },
                "required": ["itemCode", "quantity", "unitPrice"],
                "additionalProperties": false
              }
            },
            "note": { "type": "string" }
          },
          "required": ["customerCode", "lines", "note"],
          "additionalProperties": false
        }
        """);

    private readonly IApplicationDbContext _context;
    private readonly IAiChatClient _ai;
    private readonly IAiUsageLimit _usage;
    private readonly ISender _sender;
    private readonly ICurrentUserService _currentUser;

    public CreateInvoiceDraftFromPromptCommandHandler(
        IApplicationDbContext context,
        IAiChatClient ai,
        IAiUsageLimit usage,
        ISender sender,
        ICurrentUserService currentUser)
    {
        _context = context;
        _ai = ai;
        _usage = usage;
        _sender = sender;
        _currentUser = currentUser;
    }

    public async Task<Result<CreateInvoiceDraftFromPromptResult>> Handle(
        CreateInvoiceDraftFromPromptCommand request, CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission("CanCreateInvoice"))
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("You do not have permission to create invoices.");

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<CreateInvoiceDraftFromPromptResult>();

        // A null prompt counts as empty, and the length is measured after trimming.
        var prompt = request.Prompt?.Trim() ?? string.Empty;
        if (prompt.Length == 0)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("Type what was sold, e.g. \"2 boxes of tea for Ali Traders\".");
        if (prompt.Length > MaxPromptLength)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>($"Keep it under {MaxPromptLength} characters.");

        if (!_ai.IsSetUp)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("The AI assistant is not set up on this installation.");

        // The draft is made in the company's default warehouse, which is checked before the
        // allowance is spent.
        var warehouse = await CompanyContext.GetDefaultWarehouseAsync(_context, companyId, cancellationToken);
        if (warehouse is null)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("No warehouse configured. Add a warehouse in Lists › Warehouses.");

        var customers = await _context.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive)
            .OrderBy(c => c.Name)
            .Take(MaxCustomers)
            .Select(c => new { c.Id, c.Code, c.Name })
            .ToListAsync(cancellationToken);
        var products = await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive)
            .OrderBy(p => p.Name)
            .Take(MaxItems)
            .Select(p => new { p.Id, p.Code, p.Name, p.SalePrice, p.UnitOfMeasure })
            .ToListAsync(cancellationToken);
        // With no items no line could match, so this returns before the allowance is used.
        if (products.Count == 0)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("Add your items first; the draft is made from them.");

        // One call of the budget per prompt, spent only once the prompt is worth sending.
        if (!_usage.TryUse(companyId))
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("The AI allowance for this business is used up for now. Try again later.");

        // Each record goes on its own line as code | name, with unit and price added for items;
        // the 0.## format prints 150 as 150 and 12.5 as 12.5.
        var userPrompt =
            "Customers (code | name):\n" +
            string.Join("\n", customers.Select(c => $"{c.Code} | {c.Name}")) +
            "\n\nItems (code | name | unit | price):\n" +
            string.Join("\n", products.Select(p => $"{p.Code} | {p.Name} | {p.UnitOfMeasure} | {p.SalePrice:0.##}")) +
            "\n\nSentence: " + prompt;

        // From here on, every failure still costs the allowance used above.
        var answer = await _ai.CompleteJsonAsync(SystemPrompt, userPrompt, Schema, cancellationToken);
        if (answer.IsFailure)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("The AI assistant could not answer: " + answer.Error);

        DraftAnswer? draft;
        try
        {
            // An empty string throws JsonException, which lands in the catch like any malformed
            // answer.
            draft = JsonSerializer.Deserialize<DraftAnswer>(answer.Value ?? string.Empty, JsonOptions);
        }
        catch (JsonException)
        {
            draft = null;
        }
        // Unreadable JSON, a null answer and an answer without lines all end here with the same
        // message.
        if (draft?.Lines is not { Count: > 0 })
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("No items could be read from that. Name the items and how many.");

        // The customer is matched by code, then by name, then by a single partial name.
        var customer = Find(customers, draft.CustomerCode, c => c.Code, c => c.Name);
        // A blank code and an unmatched one get different messages.
        if (customer is null)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>(string.IsNullOrWhiteSpace(draft.CustomerCode)
                ? "Say who the sale is for, e.g. \"… for Ali Traders\"."
                : $"Customer \"{draft.CustomerCode}\" was not found.");

        var lines = new List<DocumentLineInput>();
        var unknown = new List<string>();
        // Unknown items are gathered so that one message names all of them, but a bad quantity
        // stops the loop at once.
        foreach (var line in draft.Lines)
        {
            var product = Find(products, line.ItemCode, p => p.Code, p => p.Name);
            if (product is null)
            {
                unknown.Add(string.IsNullOrWhiteSpace(line.ItemCode) ? "(blank)" : line.ItemCode!);
                continue;
            }
            // Null, zero and negative quantities all fail here.
            if (line.Quantity is not > 0m)
                return Result.Failure<CreateInvoiceDraftFromPromptResult>($"How many of {product.Name}? The quantity must be more than zero.");

            // A price the model gave is used when it is zero or more; a null or negative one falls
            // back to the item's sale price. The quantity is rounded to 4 places and the price to
            // 2, so 1.23456 becomes 1.2346 and 9.999 becomes 10.00.
            var price = line.UnitPrice is >= 0m ? line.UnitPrice.Value : product.SalePrice;
            lines.Add(DocumentLineInput.ForProduct(product.Id, Math.Round(line.Quantity.Value, 4), Math.Round(price, 2)));
        }
        if (unknown.Count > 0)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>("Not found among your items: " + string.Join(", ", unknown) + ".");

        // The ordinary draft path runs its own checks, and its error is passed through unchanged.
        var saved = await _sender.Send(new CreateFullSalesInvoiceCommand(
            customer.Id, warehouse.Id, lines, SaveAsDraft: true), cancellationToken);
        if (saved.IsFailure)
            return Result.Failure<CreateInvoiceDraftFromPromptResult>(saved.Error);

        // The model's note, if there is one, is added to the end of the message after a space.
        var note = string.IsNullOrWhiteSpace(draft.Note) ? string.Empty : " " + draft.Note!.Trim();
        // Uses the saved invoice's number and total, so a draft of two lines reads like ": 2
        // line(s), 1,250.00. Check it and confirm."
        return Result.Success(new CreateInvoiceDraftFromPromptResult(
            saved.Value.InvoiceNumber,
            $"Draft {saved.Value.InvoiceNumber} for {customer.Name}: {lines.Count} line(s), " +
            $"{saved.Value.TotalAmount:N2}. Check it and confirm.{note}"));
    }

    /// <summary>Exact code first, then exact name, then a single name containing the text.</summary>
    private static T? Find<T>(IReadOnlyList<T> rows, string? text, Func<T, string?> code, Func<T, string> name)
        where T : class
    {
        // Blank text finds nothing.
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // Codes are compared without regard to case; a row whose code is null never equals the
        // trimmed text.
        var byCode = rows.FirstOrDefault(r => string.Equals(code(r), t, StringComparison.OrdinalIgnoreCase));
        if (byCode is not null) return byCode;
        var byName = rows.FirstOrDefault(r => string.Equals(name(r), t, StringComparison.OrdinalIgnoreCase));
        if (byName is not null) return byName;
        // Take(2) tells one partial match from several: with items named Green Tea and Tea Bags,
        // "tea" matches both and gives null unless an item is named exactly tea.
        var partial = rows.Where(r => name(r).Contains(t, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return partial.Count == 1 ? partial[0] : null;
    }

    private static IReadOnlyDictionary<string, JsonElement> BuildSchema(string json)
    {
        // The document is disposed when the method returns, so each value is cloned to outlive it;
        // the schema's top-level keys become the dictionary's entries.
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
    }

    /// <summary>
    /// Matching names without regard to case lets the answer's customerCode, lines and note fill
    /// the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Every field is nullable; a missing value is handled by the checks in Handle.
    /// </summary>
    private sealed record DraftAnswer(string? CustomerCode, List<DraftLine>? Lines, string? Note);

    private sealed record DraftLine(string? ItemCode, decimal? Quantity, decimal? UnitPrice);
}
