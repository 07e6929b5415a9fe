/*
 * Answers three FBR lookup queries: the chargeable rates for a Sale Type, the SRO schedules for
 * one of those rates, and the item serials under an SRO. The rate and schedule queries both go
 * through RatesAsync. It reads the API token, finds the Sale Type's id by name and the active
 * Company's province id, then fetches the rate list for that date. The schedule query then picks
 * the requested rate's id from that list. The item query needs only the token and the SRO id. Each
 * list comes from _lists.DatedAsync, and a null list is reported as a failed fetch.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// The Sale Type's rate, then the Company's province's SRO schedules, then an SRO's items, each against
/// its own PRAL endpoint.
/// </summary>
public sealed class FbrSroLookupHandlers :
    IRequestHandler<GetFbrSroSchedulesQuery, Result<IReadOnlyList<FbrSroOption>>>,
    IRequestHandler<GetFbrSroItemsQuery, Result<IReadOnlyList<FbrSroOption>>>,
    IRequestHandler<GetFbrRatesQuery, Result<IReadOnlyList<string>>>
{
    private readonly ISettingsService _settings;
    private readonly IApplicationDbContext _context;
    private readonly FbrReferenceLists _lists;

    public FbrSroLookupHandlers(ISettingsService settings, IApplicationDbContext context, FbrReferenceLists lists)
    {
        _settings = settings;
        _context = context;
        _lists = lists;
    }

    public async Task<Result<IReadOnlyList<string>>> Handle(GetFbrRatesQuery request, CancellationToken cancellationToken)
    {
        // Token and province are discarded here. Order trims the texts, drops duplicates ignoring
        // case, and sorts by value, so a list of "5%", "Exempt", "18%" comes back as 18%, 5%,
        // Exempt.
        var (error, _, _, rates) = await RatesAsync(request.SaleType, request.Date, cancellationToken);
        return error is not null ? Result.Failure<IReadOnlyList<string>>(error)
            : Result.Success(FbrTaxRates.Order(rates.Select(r => r.Item2.Trim()).Where(FbrTaxRates.IsChargeable)));
    }

    public async Task<Result<IReadOnlyList<FbrSroOption>>> Handle(GetFbrSroSchedulesQuery request, CancellationToken cancellationToken)
    {
        var (error, token, province, rates) = await RatesAsync(request.SaleType, request.Date, cancellationToken);
        if (error is not null) return Fail(error);

        // The invariant culture keeps the month abbreviation in English, so the URL reads
        // "05-Mar-2025" whatever the thread culture is.
        var date = request.Date.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // FBR writes a rate as "18%"; "18.00" isn't in its list, so match on the value, not on the text.
        var wanted = FbrInvoiceBuilder.TryParseRatePercent(request.Rate, out var percent)
            ? FbrScenarios.FormatRate(percent) : request.Rate.Trim();
        // With no match, FirstOrDefault on value tuples yields (0, null), which is why the next
        // line tests for id 0.
        var rate = rates.FirstOrDefault(r => Same(r.Item2, wanted));
        if (rate.Item1 == 0) return Fail($"FBR has no {wanted} rate for '{request.SaleType}'.");

        // The first argument keys the list by rate id, province and day, so a change to any of
        // them gets its own list. This endpoint takes dd-MMM-yyyy, while the item endpoint below
        // takes yyyy-MM-dd.
        var schedules = await _lists.DatedAsync(
            $"sro:{rate.Item1}:{province}:{request.Date:yyyyMMdd}",
            token,
            $"v1/SroSchedule?rate_id={rate.Item1}&date={date}&origination_supplier_csv={province}",
            "srO_ID", "srO_DESC", cancellationToken);

        if (schedules is null) return Fail("Couldn't get FBR's SRO list. Check the internet connection and try again.");

        // Entries with id 0 or an empty description are dropped, both here and for items.
        return Result.Success<IReadOnlyList<FbrSroOption>>(
            schedules.Where(s => s.Item1 != 0 && s.Item2.Length > 0).Select(s => new FbrSroOption(s.Item1, s.Item2)).ToList());
    }

    public async Task<Result<IReadOnlyList<FbrSroOption>>> Handle(GetFbrSroItemsQuery request, CancellationToken cancellationToken)
    {
        // Items depend only on the SRO and the date, so neither the Sale Type nor the province is
        // checked.
        var token = await TokenAsync(cancellationToken);
        if (token is null) return Fail("FBR token is not set. Open Company → FBR Settings and save the token first.");

        var items = await _lists.DatedAsync(
            $"sroitems:{request.SroId}:{request.Date:yyyyMMdd}",
            token,
            $"v2/SROItem?date={request.Date:yyyy-MM-dd}&sro_id={request.SroId}",
            "srO_ITEM_ID", "srO_ITEM_DESC", cancellationToken);

        if (items is null) return Fail("Couldn't get the item serials for this SRO. Check the internet connection and try again.");

        return Result.Success<IReadOnlyList<FbrSroOption>>(items
            .Where(i => i.Item1 != 0 && i.Item2.Length > 0)
            .Select(i => new FbrSroOption(i.Item1, i.Item2))
            .OrderBy(i => i.Description, SerialComparer.Instance)   // value order: 3 before 19, not "19" < "3" as text
            .ToList());
    }

    /// <summary>Natural number order for the SRO line's value, falling back to the text.</summary>
    private sealed class SerialComparer : IComparer<string>
    {
        public static readonly SerialComparer Instance = new();

        /// <summary>
        /// A null is treated as empty, which has no leading number and so sorts after every
        /// numbered serial. For example, "3(a)" sorts before "19" because 3 &lt; 19, and "3(a)"
        /// sorts before "3(b)" because the numbers tie and the tails are then compared ignoring
        /// case.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            var (xn, xs) = Split(x ?? string.Empty);
            var (yn, ys) = Split(y ?? string.Empty);
            var byNumber = xn.CompareTo(yn);
            return byNumber != 0 ? byNumber : string.Compare(xs, ys, StringComparison.OrdinalIgnoreCase);
        }

        private static (long Number, string Tail) Split(string s)
        {
            var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
            // Text with no leading digits, or digits too long for a long, gets long.MaxValue and
            // sorts last.
            return (digits.Length > 0 && long.TryParse(digits, out var n) ? n : long.MaxValue, s[digits.Length..]);
        }
    }

    /// <summary>The Sale Type's rate list, or why it can't be had.</summary>
    private async Task<(string? Error, string Token, int Province, IReadOnlyList<(int, string)> Rates)> RatesAsync(
        string saleType, DateTime date, CancellationToken cancellationToken)
    {
        // When Error is set, the other fields are placeholders: province is 0 and the rate list is
        // empty.
        var token = await TokenAsync(cancellationToken);
        if (token is null)
            return ("FBR token is not set. Open Settings → FBR Settings and save the token first.", string.Empty, 0, Array.Empty<(int, string)>());

        var saleTypes = await _lists.SaleTypesAsync(token, cancellationToken);
        // A null saleTypes list, meaning a failed fetch, gives a null here. The check below treats
        // that, no match, and an id of 0 all as an unknown Sale Type.
        var saleType_ = saleTypes?.FirstOrDefault(t => Same(t.Item2, saleType));
        if (saleType_ is not { Item1: not 0 })
            return ($"FBR has no sale type called '{saleType}'.", token, 0, Array.Empty<(int, string)>());

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null || string.IsNullOrWhiteSpace(company.State))
            return ("Set your province in Company profile first. FBR lists rates and SROs per province.", token, 0, Array.Empty<(int, string)>());

        var provinces = await _lists.ProvincesAsync(token, cancellationToken);
        // The Company's province text is normalised before being matched against FBR's names,
        // which are squashed too.
        var province = provinces?.FirstOrDefault(p => Same(p.Item2, FbrBuyerRules.NormalizeProvince(company.State)));
        if (province is not { Item1: not 0 })
            return ($"FBR does not recognise the province '{company.State}' in your Company profile.", token, 0, Array.Empty<(int, string)>());

        var dateText = date.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // Per province and date: the chargeable rates FBR takes on the date the bill is dated. Changing
        // either of those fetches again instead of reusing the last list.
        var rates = await _lists.DatedAsync(
            $"rates:{saleType_.Value.Item1}:{province.Value.Item1}:{date:yyyyMMdd}",
            token,
            $"v2/SaleTypeToRate?date={dateText}&transTypeId={saleType_.Value.Item1}&originationSupplier={province.Value.Item1}",
            "ratE_ID", "ratE_DESC", cancellationToken);

        // Province is returned as FBR's numeric id because the schedule query puts it into its
        // URL.
        return rates is null
            ? ("Couldn't get FBR's rates for this sale type. Check the internet connection and try again.", token, 0, Array.Empty<(int, string)>())
            : (null, token, province.Value.Item1, rates);
    }

    /// <summary>The settings page's token, or null when it hasn't been set.</summary>
    private async Task<string?> TokenAsync(CancellationToken cancellationToken)
    {
        // A missing setting falls back to an empty string, and a blank or whitespace-only token
        // becomes null.
        var token = (await _settings.GetAsync("Fbr.ApiToken", string.Empty, cancellationToken))?.Trim();
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }

    /// <summary>Case-insensitive and blind to runs of spaces; FBR pads rate and province text.</summary>
    private static bool Same(string a, string b) =>
        string.Equals(Squash(a), Squash(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only spaces are collapsed, not tabs. For example, "  Sindh   Province " becomes "Sindh
    /// Province".
    /// </summary>
    private static string Squash(string s) =>
        string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static Result<IReadOnlyList<FbrSroOption>> Fail(string message) =>
        Result.Failure<IReadOnlyList<FbrSroOption>>(message);
}
