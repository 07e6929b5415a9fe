/*
 * Customer lookup for the invoice header, built on InvoiceLineCatalogMatcher. A customer's name,
 * code and phone are passed in as that matcher's name, code and barcode fields. The class also
 * finds the walk-in customer, looks a customer up by id, and builds a one-line summary of the
 * selected customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornelor.Application.Features.Parties;

namespace Lornelor.Application.Features.Sales;

/// <summary>Searches customers for invoice header binding (name, code, or phone).</summary>
public static class InvoiceCustomerSearch
{
    public const string WalkInCode = "WALKIN";
    public const string WalkInName = "Walk-in Customer";

    /// <summary>
    /// Ranking comes from the matcher: name prefix matches first, then name substrings, then code
    /// or phone substrings, capped at MaxSuggestions.
    /// </summary>
    public static IReadOnlyList<PartyDto> Suggest(IEnumerable<PartyDto> customers, string query)
    {
        return InvoiceLineCatalogMatcher.Suggest(
            customers,
            query,
            nameSelector: c => c.Name,
            codeSelector: c => c.Code,
            barcodeSelector: c => c.Phone);
    }

    public static PartyDto? MatchComplete(IEnumerable<PartyDto> customers, string query)
    {
        return InvoiceLineCatalogMatcher.MatchComplete(
            customers,
            query,
            nameSelector: c => c.Name,
            codeSelector: c => c.Code,
            barcodeSelector: c => c.Phone);
    }

    /// <summary>Enter resolves a unique exact name, code or phone match, else the only suggestion.</summary>
    public static PartyDto? MatchOnEnter(
        IEnumerable<PartyDto> customers,
        IReadOnlyList<PartyDto> suggestions,
        string query)
    {
        return InvoiceLineCatalogMatcher.MatchOnEnter(
            customers,
            suggestions,
            query,
            nameSelector: c => c.Name,
            codeSelector: c => c.Code,
            barcodeSelector: c => c.Phone);
    }

    /// <summary>
    /// A code match wins over a name match, so a customer coded WALKIN is chosen even when another
    /// is named "Walk-in ...". The name fallback is a case-insensitive substring test, and the
    /// first hit in enumeration order is returned.
    /// </summary>
    public static PartyDto? FindWalkIn(IEnumerable<PartyDto> customers)
    {
        return customers.FirstOrDefault(c => c.Code.Equals(WalkInCode, StringComparison.OrdinalIgnoreCase))
            ?? customers.FirstOrDefault(c =>
                c.Name.Contains("Walk-in", StringComparison.OrdinalIgnoreCase));
    }

    public static PartyDto? FindById(IEnumerable<PartyDto> customers, Guid? id)
    {
        // A null id returns null without scanning the list.
        if (id is not { } value)
            return null;

        return customers.FirstOrDefault(c => c.Id == value);
    }

    public static string FormatSummary(PartyDto? customer)
    {
        if (customer is null)
            return "No customer selected";

        // The phone part is left out when it is blank, and otherwise trimmed and put after a
        // separator.
        var phone = string.IsNullOrWhiteSpace(customer.Phone) ? string.Empty : $" · {customer.Phone.Trim()}";
        // For example, name "Retail Shop", code "C001", phone " 0300 " and balance 1234.5 give
        // "Retail Shop (C001) · 0300 — Balance: ₨ 1,234.50". N2 follows the current culture's
        // number format.
        return $"{customer.Name} ({customer.Code}){phone} — Balance: ₨ {customer.OutstandingBalance:N2}";
    }
}
