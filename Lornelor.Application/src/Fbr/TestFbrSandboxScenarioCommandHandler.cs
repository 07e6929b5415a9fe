/*
 * Checks the seller details, builds one invoice line for the chosen FBR sandbox scenario from FBR
 * reference lookups, then builds an ordered list of labelled variants of that line and posts them
 * one by one until one is accepted or a post comes back with no body. Each variant generator is
 * either inserted at the front or appended at the end, so generators that run later are tried
 * earlier, and the petroleum branch replaces everything collected before it. A label is more than
 * text: "to an unregistered buyer" switches the buyer, and "dated yyyy-MM-dd" sets the invoice
 * date. ListAsync turns each lookup into (Id, Name) pairs, and an Id of 0 means not found.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Builds a standard invoice for the scenario, taxed at today's rate from FBR's <c>v2/SaleTypeToRate</c>, and posts it to FBR's sandbox,
/// trying variants of the line until one is accepted. SN025 also tries the items off FBR's SRO schedule.
/// </summary>
public sealed class TestFbrSandboxScenarioCommandHandler(IFbrInvoiceService fbr) : IRequestHandler<TestFbrSandboxScenarioCommand, Result<FbrScenarioTestResult>>
{
    /// <summary>
    /// Marker phrase that Handle looks for in a label, with an ordinal search; any try whose label
    /// contains it is posted with the sample's registered-buyer flag cleared. Text such as "to a
    /// registered buyer" does not contain it and leaves the sample's own flag.
    /// </summary>
    private const string UnregisteredBuyer = "to an unregistered buyer";
    /// <summary>
    /// HS code and description pairs that FirstScheduleAsync turns into one priced try each, with
    /// one HS_UOM lookup per pair to pick the unit of measure.
    /// </summary>
    private static readonly (string HsCode, string Description)[] FirstScheduleGoods =
    [
        ("2710.1942", "Petroleum top Naphtha"),
        ("2710.1240", "White Spirit/Mineral Turpentine Oil (MTT)"),
        ("2710.1250", "Solvent Oil"),
        ("0105.1100", "Day Old Chick (DOC)"),
        ("2710.1951", "Lubricating oil"),
        ("2710.1952", "Lubricating oil"),
        ("2710.1953", "Base lubricating oil"),
        ("2710.1993", "Lubricating oil"),
        ("2106.9010", "Concentrates for aerated beverages"),
        ("2201.1020", "Aerated waters"),
        ("2202.1010", "Aerated waters containing added sugar"),
        ("2202.9900", "Fruit juice drink"),
        ("2401.1000", "Un-manufactured tobacco"),
        ("5502.1000", "Acetate tow"),
        ("2402.2000", "Cigarettes"),
        ("2402.1000", "Cigars, cheroots and cigarillos"),
        ("2404.1100", "Heated tobacco product"),
        ("2404.9100", "Nicotine pouches"),
        ("2523.2900", "Portland cement"),
        ("2711.1100", "Liquefied Natural Gas"),
        ("2711.1200", "Liquefied propane"),
        ("2711.1300", "Liquefied butanes"),
        ("2711.1400", "Liquefied ethylene, propylene, butylenes"),
        ("2711.1910", "Other liquefied petroleum gases"),
        ("2711.2100", "Natural gas in gaseous state"),
        ("2711.2900", "Other petroleum gases in gaseous state"),
        ("3302.1010", "Flavours and concentrates for aerated beverages"),
        ("8703.2111", "Motor car up to 1000cc"),
        ("8703.8010", "Electric car"),
        ("8704.2190", "Double cabin (4x4) pick-up"),
        ("8704.3190", "Double cabin (4x4) pick-up"),
        ("5601.2200", "Filter rod for cigarettes"),
        ("8414.5110", "Fan"),
        ("8539.2200", "Incandescent bulb"),
        ("8539.2990", "Incandescent bulb"),
        ("3102.1000", "Fertilizer (urea)")
    ];
    /// <summary>
    /// HS prefixes for FbrItemsAsync, matched with an ordinal StartsWith against the HS codes in
    /// FBR's item list. Trailing dots keep a four-digit heading from matching a longer one by
    /// accident.
    /// </summary>
    private static readonly string[] FedHeadings =
        ["2202.", "2201.", "2106.90", "3302.10", "2402.", "2403.", "2404.", "2401.", "5502.",
         "5601.22", "2523.", "2711.", "2710.19", "2710.12", "8703.", "8704.", "0105.11", "3102.", "8414.51", "8539."];
    private const decimal Quantity = 1m;

    public async Task<Result<FbrScenarioTestResult>> Handle(TestFbrSandboxScenarioCommand request, CancellationToken cancellationToken)
    {
        // The checks run in this order and return the first failure, so no FBR call is made until
        // the token and all seller fields are present.
        if (string.IsNullOrWhiteSpace(request.SandboxToken))
            return Result.Failure<FbrScenarioTestResult>("Enter the FBR sandbox token.");
        // The value from DigitsOnly must be exactly 7 or 13 characters long; any other length,
        // including 0, is rejected.
        if (FbrBuyerRules.DigitsOnly(request.SellerNtnCnic).Length is not (7 or 13))
            return Result.Failure<FbrScenarioTestResult>("Enter the seller's NTN (7 digits) or CNIC (13 digits): the one this sandbox token was issued to.");
        if (string.IsNullOrWhiteSpace(request.SellerBusinessName) || string.IsNullOrWhiteSpace(request.SellerProvince) || string.IsNullOrWhiteSpace(request.SellerAddress))
            return Result.Failure<FbrScenarioTestResult>("Enter the seller's name, province and address.");

        // An unknown scenario id fails here, before any variant is built.
        var scenario = FbrScenarios.Find(request.ScenarioId);
        if (scenario is null)
            return Result.Failure<FbrScenarioTestResult>($"FBR has no scenario {request.ScenarioId}.");

        // The trimmed token is used for every lookup and post below.
        var token = request.SandboxToken.Trim();
        var sample = FbrScenarioSamples.For(scenario.ScenarioId);
        // The base line uses today's rate and first SRO entry when FBR's lists match; otherwise it
        // keeps the sample's preferred rate, or 18%.
        var line = await BuildLineAsync(token, scenario, sample, request.SellerProvince, cancellationToken);
        // This returns tries only for FED in ST Mode lines with a per-unit amount. When it is
        // empty, FedSplits supplies the variants, or a single "as built" try for any other line,
        // so the schedule is never empty.
        var schedule = await FirstScheduleAsync(token, line, cancellationToken);
        if (schedule.Count == 0) schedule = FedSplits(line).ToList();
        // Each InsertRange(0, ...) puts its tries ahead of everything already in the list. The
        // order of the tries sent is therefore the reverse of the order of these statements.
        schedule.InsertRange(0, AsFiledInIris(line));
        schedule.InsertRange(0, FbrSampleFed(line));
        // Adds up to 80 items from FBR's own item list under the FED headings, ahead of the
        // generated variants.
        if (line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase))
            schedule.InsertRange(0, await FbrItemsAsync(token, line, FedHeadings, 80, cancellationToken));
        // For petroleum sale types, everything collected so far is thrown away. Nine fixed
        // products plus up to three items from FBR's list are each tried with the levy on
        // Quantity, Direct Sale and Value, which gives at least 27 tries.
        if (FbrSaleTypes.IsPetroleum(line.SaleType))
            schedule = PetroleumProducts(line).Concat((await FbrPetroleumItemsAsync(token, line, cancellationToken)).Take(3)).ToList()
                .SelectMany(p => new[] { "Quantity", "Direct Sale", "Value" }.Select(on => (p.Label + ", levy on " + on, p.Line with { PetroleumLevyOn = on })))
                .ToList();
        // FBR's published samples for SN012 and SN017 go in front of the generated variants; other
        // scenarios add nothing here.
        schedule.InsertRange(0, OfficialSamples(line, scenario.ScenarioId));
        // SRO-derived tries for FED lines come before the published samples.
        if (line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase))
            schedule.InsertRange(0, await SroTriesAsync(token, line, request.SellerProvince, cancellationToken));
        // For SN025, the SRO tries are appended at the end instead, leaving out the item whose
        // name is "81" once trimmed.
        if (scenario.ScenarioId.Equals("SN025", StringComparison.OrdinalIgnoreCase))
            schedule.AddRange((await SroTriesAsync(token, line, request.SellerProvince, cancellationToken)).Where(t => t.Line.SroItemSerialNo.Trim() != "81"));
        // Furnace oil SRO tries come before the other petroleum tries. An SRO item's HS code is
        // kept only when the label shows one starting with 27; otherwise the line is reset to
        // 2710.1941. The label keeps any "dated" part, so the invoice date still follows it.
        if (FbrSaleTypes.IsPetroleum(line.SaleType))
        {
            var furnaceOil = line with { HsCode = "2710.1941", ProductDescription = "Furnace Oil", UnitOfMeasure = "Liter", PetroleumLevyOn = "Direct Sale" };
            schedule.InsertRange(0, (await SroTriesAsync(token, furnaceOil, request.SellerProvince, cancellationToken))
                .Select(t => ("Furnace Oil 2710.1941, " + t.Label + ", levy on Direct Sale",
                    t.Line with { HsCode = Regex.IsMatch(t.Label, @"HS 27") ? t.Line.HsCode : "2710.1941" })));
        }

        // The fixed tries for SN017 and SN012 are inserted last, so they are the first to be
        // posted.
        schedule.InsertRange(0, ProvenTries(line, scenario.ScenarioId));

        var autoFindFound = false;
        // Every accepted try is collected, but the loop below stops at the first acceptance, so
        // this list holds at most one entry once the loop ends.
        var accepted = new List<(string Label, FbrScenarioTestResult Result)>();
        FbrScenarioTestResult? tried = null;
        var requests = new List<string>();
        var responses = new List<string>();
        // Tries are posted one at a time in schedule order. Every post is a real sandbox call, so
        // a long schedule means many calls.
        foreach (var (label, priced) in schedule)
        {
            // The buyer is chosen from the label text alone; the line itself carries no buyer
            // fields.
            var registered = label.Contains(UnregisteredBuyer, StringComparison.Ordinal)
                ? sample with { RegisteredBuyer = false } : sample;
            tried = await PostAsync(request, scenario, registered, priced, token, cancellationToken, label);
            // A transcript is kept only when more than one try is scheduled. Each entry is
            // numbered by the list's current count, so numbers run 1, 2, 3 in posting order.
            if (schedule.Count > 1)
            {
                requests.Add($"── Try {requests.Count + 1}: {label} ──\n{tried.RequestJson}");
                responses.Add($"── Try {responses.Count + 1}: {label} ──\n{tried.ResponseBody}{(tried.Accepted ? "" : "\n" + tried.Message)}");
            }
            if (tried.Accepted) accepted.Add((label, tried));
            // The loop stops at the first accepted try. It also stops when the response body is
            // empty, which is what PostAsync returns when the post itself fails, so a broken
            // connection does not run through the rest of the schedule.
            if (tried.Accepted && !autoFindFound || string.IsNullOrWhiteSpace(tried.ResponseBody)) break;
        }

        if (autoFindFound && accepted.Count > 0)
            tried = accepted[0].Result with { Message = "Valid with: " + string.Join("; ", accepted.Select(p =>
                { var last = p.Label.LastIndexOf(" - ", StringComparison.Ordinal); return p.Label[(last >= 0 ? last + 3 : 0)..]; })) };
        // When several tries were recorded, the message and bodies are replaced by the
        // transcripts. requests.Count - 1 is the index of the last try posted: for example, if the
        // third try is accepted, the message is "Valid with " plus schedule[2].Label. A rejection
        // gets "(N ways tried; see details)" added to its message.
        if (requests.Count > 1)
            tried = tried! with { Message = tried.Accepted ? tried.Message.StartsWith("Valid with", StringComparison.Ordinal) ? tried.Message : "Valid with " + schedule[requests.Count - 1].Label : tried.Message + $" ({requests.Count} ways tried; see details)", RequestJson = string.Join("\n\n", requests), ResponseBody = string.Join("\n\n", responses) };

        // The schedule always holds at least one try, so tried is set by this point.
        return Result.Success(tried!);
    }

    /// <summary>
    /// Prices the base line's rate onto each HS code in FirstScheduleGoods. For example, with rate
    /// "18% and Rs. 80 per Liter", a value of 100 and a quantity of 1, each try gets sales tax 18
    /// and FED 80. If the sale type is not FED in ST Mode, or the rate has no rupee amount, it
    /// returns an empty list.
    /// </summary>
    private async Task<List<(string Label, FbrLineItemInput Line)>> FirstScheduleAsync(string token, FbrLineItemInput line, CancellationToken ct)
    {
        var (percent, perUnit) = ParseRate(line.Rate);
        if (!line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase) || perUnit == 0m)
            return new List<(string Label, FbrLineItemInput Line)>();

        var value = line.ValueSalesExcludingSt;
        var tries = new List<(string Label, FbrLineItemInput Line)>();
        foreach (var (hs, description) in FirstScheduleGoods)
        {
            var units = await ListAsync(token, "v2/HS_UOM?hs_code=" + hs + "&annexure_id=3", "uoM_ID", "description", ct);
            // FirstOrDefault on the tuple list gives (0, null) when nothing matches, so the ??
            // chain falls through. It prefers a unit named after "per " in the rate text, then the
            // first unit with a name, then "Numbers, pieces, units".
            var unit = units.FirstOrDefault(u => u.Name.Length > 0 && line.Rate.Contains("per " + u.Name, StringComparison.OrdinalIgnoreCase)).Name ?? units.FirstOrDefault(u => u.Name.Length > 0).Name ?? "Numbers, pieces, units";
            // Tax and FED depend only on the base line, so they are the same for every HS code;
            // only the code, description and unit change from one try to the next.
            var tax = Math.Round(value * percent / 100m, 2);
            var fed = Math.Round(perUnit * line.Quantity, 2);
            tries.Add(($"{hs} {description} ({unit}): value {value:0.##}, sales tax {tax:0.##}, FED {fed:0.##}",
                line with { HsCode = hs, ProductDescription = description, UnitOfMeasure = unit, SalesTaxApplicable = tax, FedPayable = fed, FixedNotifiedValueOrRetailPrice = 0m }));
        }
        return tries;
    }

    /// <summary>
    /// Yields four exempt day-old-chick lines under sixth schedule Table II item 40, with sales tax
    /// 0. They cover the line's own sale type or "Exempt goods", each with FED 10 per unit or FED
    /// 0. Lines that are not FED in ST Mode get none.
    /// </summary>
    private static IEnumerable<(string Label, FbrLineItemInput Line)> AsFiledInIris(FbrLineItemInput line)
    {
        if (!line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase)) yield break;
        var chick = line with
        {
            HsCode = "0105.1100", ProductDescription = "Day Old Chick (DOC)", Rate = "Exempt",
            UnitOfMeasure = "Numbers, pieces, units", SalesTaxApplicable = 0m, FixedNotifiedValueOrRetailPrice = 0m,
            SroScheduleNo = "6th Schd Table II", SroItemSerialNo = "40"
        };
        // FED here is a flat 10 per unit, taken from the line's quantity and not from its rate: a
        // quantity of 1 gives FED 10.
        var fed = Math.Round(10m * line.Quantity, 2);
        foreach (var (saleType, filedFed) in new (string, decimal)[] { (line.SaleType, fed), (line.SaleType, 0m), ("Exempt goods", fed), ("Exempt goods", 0m) })
            yield return ($"as in IRIS: 0105.1100 Day Old Chick, rate Exempt, 6th Schd Table II item 40, sale type {saleType}, sales tax 0, FED {filedFed:0.##}",
                chick with { SaleType = saleType, FedPayable = filedFed });
    }

    /// <summary>
    /// Fixed tries for SN017 and SN012 only, built on a base with quantity 1, value 1000, liters
    /// and every other tax field set to zero. Labels that contain "dated" or the unregistered-buyer
    /// phrase change the invoice date or the buyer when posted.
    /// </summary>
    private static IEnumerable<(string Label, FbrLineItemInput Line)> ProvenTries(FbrLineItemInput line, string scenarioId)
    {
        var x = line with { Quantity = 1m, ValueSalesExcludingSt = 1000m, FixedNotifiedValueOrRetailPrice = 0m,
                            SalesTaxWithheldAtSource = 0m, ExtraTax = 0m, FurtherTax = 0m, Discount = 0m,
                            UnitOfMeasure = "Liter" };
        if (scenarioId.Equals("SN017", StringComparison.OrdinalIgnoreCase))
        {
            // SN017 base: value 100 at "18% and Rs. 80 per Liter", with no SRO. The loops below
            // vary only the HS code, the buyer phrase and how tax and FED are split.
            var g = x with { HsCode = "2710.1240", ProductDescription = "White Spirit/Mineral Turpentine Oil (MTT)",
                             Rate = "18% and Rs. 80 per Liter", ValueSalesExcludingSt = 100m,
                             SalesTaxApplicable = 118m, FedPayable = 0m, SroScheduleNo = "", SroItemSerialNo = "" };
            foreach (var (hs, desc) in new[] { ("2710.1240", "White Spirit/Mineral Turpentine Oil (MTT)"), ("2710.1942", "Petroleum top Naphtha") })
            {
                var y = g with { HsCode = hs, ProductDescription = desc };
                // For each buyer phrase, three splits are tried. Tax 98 with FED 0 puts the 18 and
                // the 80 into sales tax together; tax 18 with FED 80 keeps them apart.
                foreach (var buyer in new[] { UnregisteredBuyer, "to a registered buyer" })
                {
                    yield return ($"{hs} {desc} at 18% and Rs. 80 per Liter: 1 liter of 100, tax 118, FED 0 {buyer}",
                        y with { SalesTaxApplicable = 118m });
                    yield return ($"{hs} {desc} at 18% and Rs. 80 per Liter: 1 liter of 100, tax 98, FED 0 {buyer}",
                        y with { SalesTaxApplicable = 98m });
                    yield return ($"{hs} {desc} at 18% and Rs. 80 per Liter: 1 liter of 100, tax 18, FED 80 {buyer}",
                        y with { SalesTaxApplicable = 18m, FedPayable = 80m });
                }
                // An 8% in KG variant of the same item, always to an unregistered buyer.
                yield return ($"{hs} {desc} at 8% in KG: 100, tax 8, FED 0 {UnregisteredBuyer}",
                    y with { Rate = "8%", UnitOfMeasure = "KG", SalesTaxApplicable = 8m });
            }
            // The naphtha tries keep value 100 from g and change only the rate, tax and FED as
            // each label states.
            var naph = g with { HsCode = "2710.1942", ProductDescription = "Petroleum top Naphtha", Rate = "0.5%",
                                SalesTaxApplicable = 5m, FedPayable = 0m, SroScheduleNo = "", SroItemSerialNo = "" };
            yield return ("accepted before: 2710.1942 naphtha at 0.5%, no SRO, dated 2026-06-30", naph);
            yield return ("accepted before: 2710.1942 naphtha at 0.5%, no SRO, dated 2026-06-30 to an unregistered buyer", naph);
            yield return ("accepted before, tax 5 + FED 80, dated 2026-06-30", naph with { FedPayable = 80m });
            yield return ("accepted before, dated today at 18% and Rs. 80 per Liter: tax 180 + FED 80",
                naph with { Rate = "18% and Rs. 80 per Liter", SalesTaxApplicable = 180m, FedPayable = 80m });
            yield return ("accepted before, dated today at 18% and Rs. 80 per Liter: tax 260, FED 0",
                naph with { Rate = "18% and Rs. 80 per Liter", SalesTaxApplicable = 260m, FedPayable = 0m });
            yield return ("accepted before, dated today at 18% and Rs. 80 per Liter: tax 194.40 on value with FED, FED 80",
                naph with { Rate = "18% and Rs. 80 per Liter", SalesTaxApplicable = 194.40m, FedPayable = 80m });
            yield return ("accepted before at 0.5%, dated today", naph);
        }
        // For SN012: furnace oil at 1.43% on the base value of 1000 gives the 14.30 sales tax,
        // with SRO 1450(I)/2021 item 4 and the levy on Direct Sale.
        if (scenarioId.Equals("SN012", StringComparison.OrdinalIgnoreCase))
            yield return ("accepted before: Furnace Oil 2710.1941 at 1.43%, SRO 1450(I)/2021 item 4, levy on Direct Sale",
                x with { HsCode = "2710.1941", ProductDescription = "Furnace Oil", Rate = "1.43%",
                         SalesTaxApplicable = 14.30m, FedPayable = 0m, SroScheduleNo = "1450(I)/2021",
                         SroItemSerialNo = "4", PetroleumLevyOn = "Direct Sale" });
    }

    /// <summary>
    /// FBR's published samples for SN012 and SN017 as fixed lines; other scenario ids yield
    /// nothing. Each pair or triple that differs only by label is posted with a different buyer or
    /// invoice date.
    /// </summary>
    private static IEnumerable<(string Label, FbrLineItemInput Line)> OfficialSamples(FbrLineItemInput line, string scenarioId)
    {
        if (scenarioId.Equals("SN012", StringComparison.OrdinalIgnoreCase))
        {
            // 1.43% of the value 100 gives the 1.43 sales tax.
            var sample = line with
            {
                HsCode = "0101.2100", ProductDescription = "Petroleum Product",
                Rate = "1.43%", UnitOfMeasure = "Numbers, pieces, units", Quantity = 1m,
                ValueSalesExcludingSt = 100m, SalesTaxApplicable = 1.43m, SalesTaxWithheldAtSource = 0m,
                FixedNotifiedValueOrRetailPrice = 0m, FurtherTax = 0m, FedPayable = 0m, ExtraTax = 0m,
                SroScheduleNo = "1450(I)/2021", SroItemSerialNo = "4"
            };
            // Each levy base is tried three ways: unregistered buyer, unregistered buyer with a
            // fixed date, and the sample's own buyer.
            foreach (var levyOn in new[] { "Direct Sale", "Value", "Quantity" })
            {
                yield return ("FBR's SN012 sample to an unregistered buyer, levy on " + levyOn, sample with { PetroleumLevyOn = levyOn });
                yield return ("FBR's SN012 sample dated 2025-05-15 to an unregistered buyer, levy on " + levyOn, sample with { PetroleumLevyOn = levyOn });
                yield return ("FBR's SN012 sample, registered buyer, levy on " + levyOn, sample with { PetroleumLevyOn = levyOn });
            }
            // The same sample at 1.43% with petroleum HS codes, in liters and in KG. 2710.1210 is
            // labelled Motor Spirit and 2710.1931 High Speed Diesel.
            foreach (var (hs, unit) in new[] { ("2710.1210", "Liter"), ("2710.1931", "Liter"), ("2710.1210", "KG"), ("2710.1931", "KG") })
                yield return ($"{hs} at 1.43% SRO 1450(I)/2021 item 4 in {unit} {UnregisteredBuyer}",
                    sample with { HsCode = hs, ProductDescription = hs == "2710.1210" ? "Motor Spirit" : "High Speed Diesel", UnitOfMeasure = unit, PetroleumLevyOn = "Direct Sale" });
        }
        if (scenarioId.Equals("SN017", StringComparison.OrdinalIgnoreCase))
        {
            // 8% of the value 100 gives the 8 sales tax; the entries below change only the buyer,
            // the date or FED.
            var t = line with
            {
                HsCode = "0101.2100", ProductDescription = "TEST", Rate = "8%", UnitOfMeasure = "Numbers, pieces, units", Quantity = 1m,
                ValueSalesExcludingSt = 100m, SalesTaxApplicable = 8m, SalesTaxWithheldAtSource = 0m,
                FixedNotifiedValueOrRetailPrice = 0m, FurtherTax = 0m, FedPayable = 0m, ExtraTax = 0m,
                SroScheduleNo = "", SroItemSerialNo = ""
            };
            yield return ("FBR's SN017 sample to an unregistered buyer", t);
            yield return ("FBR's SN017 sample dated 2025-05-15 to an unregistered buyer", t);
            yield return ("FBR's SN017 sample dated 2025-05-15, registered buyer", t);
            yield return ("FBR's SN017 sample dated 2026-06-30 to an unregistered buyer", t);
            yield return ("FBR's SN017 sample, registered buyer", t);
            yield return ("FBR's SN017 sample with FED 8 to an unregistered buyer", t with { FedPayable = 8m });
        }
    }

    /// <summary>
    /// Three tries that keep the line's figures under HS 0101.2100 for FED in ST Mode lines. For
    /// example, a value of 1000 at "18% and Rs. 80 per Liter" with quantity 1 gives tax 180 with
    /// FED 80, tax 180 with FED 0, and a flat 8% with tax 80 and FED 0.
    /// </summary>
    private static IEnumerable<(string Label, FbrLineItemInput Line)> FbrSampleFed(FbrLineItemInput line)
    {
        if (!line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase)) yield break;
        var (percent, perUnit) = ParseRate(line.Rate);
        var value = line.ValueSalesExcludingSt;
        var sample = line with { HsCode = "0101.2100", ProductDescription = "FED Goods", FixedNotifiedValueOrRetailPrice = 0m };
        var fed = Math.Round(perUnit * line.Quantity, 2);
        yield return ($"FBR's sample 0101.2100 at {line.Rate}: sales tax {Math.Round(value * percent / 100m, 2):0.##}, FED {fed:0.##}",
            sample with { SalesTaxApplicable = Math.Round(value * percent / 100m, 2), FedPayable = fed });
        yield return ($"FBR's sample 0101.2100 at {line.Rate}: sales tax {Math.Round(value * percent / 100m, 2):0.##}, FED 0",
            sample with { SalesTaxApplicable = Math.Round(value * percent / 100m, 2), FedPayable = 0m });
        yield return ("FBR's sample 0101.2100 at 8%", sample with { Rate = "8%", SalesTaxApplicable = Math.Round(value * 8m / 100m, 2), FedPayable = 0m });
    }

    /// <summary>
    /// Reads FBR's item list and returns up to max tries, each with the HS code and description of
    /// one item under the given headings. It returns an empty list if the lookup fails or the body
    /// is not a JSON array.
    /// </summary>
    private async Task<List<(string Label, FbrLineItemInput Line)>> FbrItemsAsync(string token, FbrLineItemInput line, string[] headings, int max, CancellationToken ct)
    {
        var items = new List<(string, FbrLineItemInput)>();
        var fbrItemsJson = await fbr.GetReferenceAsync(token, "v1/itemdesccode", ct);
        if (fbrItemsJson.IsFailure) return items;

        try
        {
            using var document = JsonDocument.Parse(fbrItemsJson.Value!);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return items;

            var rows = new List<(string Hs, string Description)>();
            foreach (var row in document.RootElement.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object))
            {
                string? hs = null, description = null;
                // Any property whose lower-cased name contains "hs" is taken as the code,
                // otherwise one containing "desc" is taken as the description. A later matching
                // property overwrites an earlier one.
                foreach (var property in row.EnumerateObject())
                {
                    var name = property.Name.ToLowerInvariant();
                    if (name.Contains("hs")) hs = property.Value.ToString().Trim();
                    else if (name.Contains("desc")) description = property.Value.ToString().Trim();
                }
                if (hs is null || string.IsNullOrWhiteSpace(description) || !headings.Any(h => hs.StartsWith(h, StringComparison.Ordinal))) continue;
                rows.Add((hs, description));
            }

            // One queue per heading, in heading order. The loop takes one item from each non-empty
            // queue in turn, so every heading adds an item before any heading adds a second, until
            // max is reached.
            var queues = headings.Select(h => new Queue<(string Hs, string Description)>(rows.Where(r => r.Hs.StartsWith(h, StringComparison.Ordinal)))).ToList();
            while (items.Count < max && queues.Any(q => q.Count > 0))
                foreach (var queue in queues.Where(q => q.Count > 0))
                {
                    if (items.Count >= max) break;
                    var next = queue.Dequeue();
                    // The label keeps only the last 60 characters of a long description; the line
                    // keeps the full text.
                    items.Add(("FBR's item " + next.Hs + " " + next.Description[^Math.Min(60, next.Description.Length)..], line with { HsCode = next.Hs, ProductDescription = next.Description }));
                }
        }
        catch (JsonException)
        {
        }

        return items;
    }

    /// <summary>
    /// Collects FBR items whose HS code starts with 2710.12 or 2710.19 and keeps the first row for
    /// each code. It puts the five preferred codes first, in their listed order, then the rest by
    /// ordinal HS code, and returns at most 12.
    /// </summary>
    private async Task<List<(string Label, FbrLineItemInput Line)>> FbrPetroleumItemsAsync(string token, FbrLineItemInput line, CancellationToken ct)
    {
        var items = new List<(string, FbrLineItemInput)>();
        var fbrItemsJson = await fbr.GetReferenceAsync(token, "v1/itemdesccode", ct);
        if (fbrItemsJson.IsFailure) return items;

        try
        {
            using var document = JsonDocument.Parse(fbrItemsJson.Value!);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return items;
            foreach (var row in document.RootElement.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object))
            {
                string? hs = null, description = null;
                foreach (var property in row.EnumerateObject())
                {
                    var name = property.Name.ToLowerInvariant();
                    if (name.Contains("hs")) hs = property.Value.ToString().Trim();
                    else if (name.Contains("desc")) description = property.Value.ToString().Trim();
                }
                if (hs is null || string.IsNullOrWhiteSpace(description)) continue;
                if (hs.StartsWith("2710.12") || hs.StartsWith("2710.19"))
                    items.Add(("FBR's item " + hs + " " + description, line with { HsCode = hs, ProductDescription = description }));
            }
        }
        catch (JsonException)
        {
        }

        string[] first = ["2710.1210", "2710.1931", "2710.1932", "2710.1911", "2710.1914"];
        // Codes not in first get index first.Length, so they sort after all five preferred codes.
        return items.DistinctBy(i => i.Item2.HsCode).OrderBy(i => { var index = Array.IndexOf(first, i.Item2.HsCode); return index < 0 ? first.Length : index; }, Comparer<int>.Default).ThenBy(i => i.Item2.HsCode, StringComparer.Ordinal).Take(12).ToList();
    }

    /// <summary>
    /// Nine fixed petroleum products. Some HS codes repeat with different spellings of the
    /// description, so each spelling is tried.
    /// </summary>
    private static IEnumerable<(string Label, FbrLineItemInput Line)> PetroleumProducts(FbrLineItemInput line)
    {
        foreach (var (hs, description) in new[]
        {
            ("2710.1941", "Furnace Oil"),
            ("2710.1210", "Motor Spirit"),
            ("2710.1210", "MOTOR SPIRIT (PETROL)"),
            ("2710.1931", "High Speed Diesel"),
            ("2710.1931", "HIGH SPEED DIESEL OIL"),
            ("2710.1911", "Superior Kerosene Oil"),
            ("2710.1932", "Light Diesel Oil"),
            ("2710.1220", "High Octane Blending Component"),
            ("2710.1210", "Petrol")
        })
            yield return (hs + " " + description, line with { HsCode = hs, ProductDescription = description });
    }

    private static IEnumerable<(string Label, FbrLineItemInput Line)> DayOldChick(FbrLineItemInput line)
    {
        if (!line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase) || ParseRate(line.Rate).PerUnit == 0m) yield break;
        var chick = line with
        {
            HsCode = "0105.1100", ProductDescription = "Day Old Chick (DOC)",
            UnitOfMeasure = "Numbers, pieces, units",
            ValueSalesExcludingSt = 0m, FixedNotifiedValueOrRetailPrice = 0m
        };
        var (percent, perUnit) = ParseRate(line.Rate);
        var zero = Math.Round(0m * percent / 100m, 2);
        foreach (var (tax, fed) in new[] { (zero, 10m), (zero + 10m, 0m), (zero + 10m, 10m), (zero, perUnit), (zero + perUnit, 0m), (zero + perUnit, perUnit), (zero, 0m) })
            yield return ($"0105.1100 Day Old Chick: value 0, sales tax {tax:0.##}, FED {fed:0.##}",
                chick with { SalesTaxApplicable = tax, FedPayable = fed });
    }

    private static IEnumerable<FbrLineItemInput> FedProducts(FbrLineItemInput line)
    {
        if (!line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase) || ParseRate(line.Rate).PerUnit == 0m)
        {
            yield return line;
            yield break;
        }

        yield return line with { HsCode = "2710.1942", ProductDescription = "Petroleum top Naphtha" };
    }

    /// <summary>
    /// Without FED in ST Mode and a per-unit amount, the line is returned unchanged as "as built".
    /// Otherwise eleven splits of value, retail price, sales tax and FED are tried. For example, a
    /// value of 1000 at "18% and Rs. 80 per Liter" with quantity 1 gives fed 80, tax 180, and
    /// withTax 194.40, which is 18% of 1080.
    /// </summary>
    private static IEnumerable<(string Label, FbrLineItemInput Line)> FedSplits(FbrLineItemInput line)
    {
        if (!line.SaleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase) || ParseRate(line.Rate).PerUnit == 0m)
        {
            yield return ("as built", line);
            yield break;
        }
        var (percent, perUnit) = ParseRate(line.Rate);
        var value = line.ValueSalesExcludingSt;
        var fed = Math.Round(perUnit * line.Quantity, 2);
        var name = line.ProductDescription;
        var tax = Math.Round(value * percent / 100m, 2);
        var withTax = Math.Round((value + fed) * percent / 100m, 2);
        foreach (var (v, r, st, f) in new[]
        {
            (value, value, tax, fed), (value, value, tax + fed, 0m), (value, value, tax + fed, fed),
            (value, value, tax, 0m), (value, value + fed, withTax, fed),
            (value, 0m, tax, fed), (value, 0m, withTax, fed),
            (value + fed, 0m, withTax, fed), (value, 0m, tax, 0m),
            (value, 0m, tax + fed, 0m), (value, 0m, tax + fed, fed)
        })
            yield return (line.HsCode + " " + name + ": value " + v.ToString("0.##") + ", retail price " + r.ToString("0.##") + ", sales tax " + st.ToString("0.##") + ", FED " + f.ToString("0.##"),
                line with { ValueSalesExcludingSt = v, FixedNotifiedValueOrRetailPrice = r, SalesTaxApplicable = st, FedPayable = f });
    }

    /// <summary>
    /// Builds a one-item sale invoice from the request's seller, the sample's buyer type and the
    /// given line, posts it to the sandbox endpoint, and returns the result with both bodies
    /// indented.
    /// </summary>
    private async Task<FbrScenarioTestResult> PostAsync(TestFbrSandboxScenarioCommand request, FbrScenarioOption scenario, FbrScenarioSamples.Sample sample, FbrLineItemInput line, string token, CancellationToken cancellationToken, string label = "")
    {
        // A "dated yyyy-MM-dd" part of the label becomes the invoice date; without one, the date
        // is today in invariant yyyy-MM-dd form.
        var dated = Regex.Match(label, @"dated (\d{4}-\d{2}-\d{2})");
        var invoice = new FbrInvoicePostRequest
        {
            invoiceType = "Sale Invoice",
            invoiceDate = dated.Success ? dated.Groups[1].Value : DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            sellerNTNCNIC = FbrBuyerRules.DigitsOnly(request.SellerNtnCnic),
            sellerBusinessName = request.SellerBusinessName.Trim(),
            sellerProvince = FbrBuyerRules.NormalizeProvince(request.SellerProvince),
            sellerAddress = request.SellerAddress.Trim(),
            buyerNTNCNIC = sample.RegisteredBuyer ? "2046004" : "1000000000000",
            buyerBusinessName = sample.RegisteredBuyer ? "FERTILIZER MANUFAC IRS NEW" : "Walk-in customer",
            buyerProvince = FbrBuyerRules.NormalizeProvince(request.SellerProvince),
            buyerAddress = request.SellerAddress.Trim(),
            buyerRegistrationType = sample.RegisteredBuyer ? "Registered" : "Unregistered",
            invoiceRefNo = string.Empty,
            scenarioId = scenario.ScenarioId,
            items = [FbrInvoiceBuilder.ToItemRequest(line)]
        };
        var json = JsonSerializer.Serialize(invoice);

        var reply = await fbr.PostRawToUrlAsync("https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata_sb", token, json, cancellationToken);
        // When the post itself fails, the response body is empty, which makes Handle stop trying.
        if (reply.IsFailure)
            return new FbrScenarioTestResult(scenario.ScenarioId, scenario.Title, line.SaleType, line.Rate, false, reply.Error, null, Indent(json), string.Empty);

        var parsed = FbrInvoiceResponseParser.Parse(reply.Value!.Body);
        var body = Indent(reply.Value.Body);
        // A try counts as accepted only if the HTTP status is 2xx and the reply parses as a
        // success; either one alone is not enough.
        if (reply.Value.StatusCode is >= 200 and <= 299 && parsed.IsSuccess)
            return new FbrScenarioTestResult(scenario.ScenarioId, scenario.Title, line.SaleType, line.Rate, true, "Valid", parsed.Value!.InvoiceNumber, Indent(json), body);

        return new FbrScenarioTestResult(scenario.ScenarioId, scenario.Title, line.SaleType, line.Rate, false, Plain(parsed.Error), null, Indent(json), body);
    }

    /// <summary>
    /// Pretty-prints text that parses as JSON, trailing commas allowed. Any other text, including
    /// an empty body, is returned trimmed.
    /// </summary>
    private static string Indent(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true });
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException)
        {
            return text.Trim();
        }
    }

    /// <summary>
    /// Gathers tries from FBR's rate and SRO lookups for today and two fixed dates. It returns
    /// nothing if the sale type or province is not found, and at most 80 tries.
    /// </summary>
    private async Task<List<(string Label, FbrLineItemInput Line)>> SroTriesAsync(string token, FbrLineItemInput line, string province, CancellationToken ct)
    {
        var found = new List<(string Label, FbrLineItemInput Line)>();
        var saleTypes = await ListAsync(token, "v1/transtypecode", "transactioN_TYPE_ID", "transactioN_DESC", ct);
        var type = saleTypes.FirstOrDefault(t => Same(t.Name, line.SaleType));
        var provinces = await ListAsync(token, "v1/provinces", "stateProvinceCode", "stateProvinceDesc", ct);
        var provinceId = provinces.FirstOrDefault(p => Same(p.Name, FbrBuyerRules.NormalizeProvince(province))).Id;
        if (type.Id == 0 || provinceId == 0) return found;

        var seen = new HashSet<string>();
        // Dates that are not today add " dated yyyy-MM-dd" to the label, so PostAsync files the
        // invoice under that date.
        foreach (var date in new[] { DateTime.Today, new DateTime(2026, 6, 30), new DateTime(2025, 5, 15) })
        {
            // Rate and SRO-schedule lookups take the date as dd-MMM-yyyy, but the SROItem lookup
            // below takes yyyy-MM-dd.
            var day = date.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var rates = await ListAsync(token, $"v2/SaleTypeToRate?date={day}&transTypeId={type.Id}&originationSupplier={provinceId}", "ratE_ID", "ratE_DESC", ct);
            foreach (var rate in rates.Where(r => r.Id != 0))
            {
                var schedules = await ListAsync(token, $"v1/SroSchedule?rate_id={rate.Id}&date={day}&origination_supplier_csv={provinceId}", "srO_ID", "srO_DESC", ct);
                // Tax is the rate's percent of the line value, and FED is its rupee amount times
                // the quantity. For example, "18% and Rs. 80 per Liter" with value 100 and
                // quantity 1 gives 18 and 80.
                var (percent, perUnit) = ParseRate(rate.Name);
                var value = line.ValueSalesExcludingSt;
                var priced = line with
                {
                    Rate = rate.Name, SalesTaxApplicable = Math.Round(value * percent / 100m, 2),
                    FedPayable = Math.Round(perUnit * line.Quantity, 2), FixedNotifiedValueOrRetailPrice = 0m
                };
                var dated = date.Date == DateTime.Today ? "" : $" dated {date:yyyy-MM-dd}";
                // All() is true for an empty list, so a rate with no schedules gives one "no SRO"
                // try. The key "rate|" lets only the first date add that try.
                if (schedules.All(s => s.Id == 0) && seen.Add(rate.Name + "|"))
                    found.Add(("rate " + rate.Name + ", no SRO" + dated, priced with { SroScheduleNo = "", SroItemSerialNo = "" }));

                foreach (var schedule in schedules.Where(s => s.Id != 0))
                {
                    var items = await ListAsync(token, $"v2/SROItem?date={date:yyyy-MM-dd}&sro_id={schedule.Id}", "srO_ITEM_ID", "srO_ITEM_DESC", ct);
                    // At most 12 items per schedule. The key rate|schedule|item skips a
                    // combination already added for an earlier date.
                    foreach (var item in items.Where(i => i.Id != 0).Take(12))
                    {
                        if (!seen.Add($"{rate.Name}|{schedule.Name}|{item.Name}")) continue;
                        // The first ####.#### pattern in the item name becomes the HS code;
                        // without one, the line keeps its own code.
                        var hsMatch = Regex.Match(item.Name, @"(\d{4}\.\d{4})");
                        var hs = hsMatch.Success ? hsMatch.Groups[1].Value : priced.HsCode;
                        found.Add(($"rate {rate.Name}, {schedule.Name} item {item.Name}, HS {hs}{dated}",
                            priced with { SroScheduleNo = schedule.Name, SroItemSerialNo = item.Name, HsCode = hs }));
                    }
                }
            }
        }

        return found.Take(80).ToList();
    }

    /// <summary>
    /// Builds the base line for the scenario: it uses FBR's spelling of the sale type, today's rate
    /// for the seller's province, and the first SRO schedule and item for that rate. When a lookup
    /// fails or finds nothing, the matching default stays.
    /// </summary>
    private async Task<FbrLineItemInput> BuildLineAsync(string token, FbrScenarioOption scenario, FbrScenarioSamples.Sample sample, string province, CancellationToken ct)
    {
        var saleType = scenario.SaleType;
        var rateText = sample.PreferredRate ?? "18%";
        var rateId = 0;
        var provinceId = 0;

        var saleTypes = await ListAsync(token, "v1/transtypecode", "transactioN_TYPE_ID", "transactioN_DESC", ct);
        var provinces = await ListAsync(token, "v1/provinces", "stateProvinceCode", "stateProvinceDesc", ct);
        var typeMatch = saleTypes.FirstOrDefault(t => Same(t.Name, saleType));
        provinceId = provinces.FirstOrDefault(p => Same(p.Name, FbrBuyerRules.NormalizeProvince(province))).Id;
        if (typeMatch.Id != 0)
        {
            saleType = typeMatch.Name;
            if (provinceId != 0)
            {
                var today = DateTime.Today.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                var rates = await ListAsync(token, $"v2/SaleTypeToRate?date={today}&transTypeId={typeMatch.Id}&originationSupplier={provinceId}", "ratE_ID", "ratE_DESC", ct);
                // The sample's preferred rate is matched first; failing that, the first rate with
                // an id is used. When both fail, the rate text and a rateId of 0 are kept, which
                // also skips the SRO lookup below.
                var matchedRate = rates.FirstOrDefault(r => Same(r.Name, rateText));
                if (matchedRate.Id == 0) matchedRate = rates.FirstOrDefault(r => r.Id != 0);
                if (matchedRate.Id != 0) (rateId, rateText) = matchedRate;
            }
        }

        var sroSchedule = "";
        var sroItem = "";
        if (rateId != 0)
        {
            var today = DateTime.Today.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var sros = await ListAsync(token, $"v1/SroSchedule?rate_id={rateId}&date={today}&origination_supplier_csv={provinceId}", "srO_ID", "srO_DESC", ct);
            var firstSro = sros.FirstOrDefault(s => s.Id != 0);
            if (firstSro.Id != 0)
            {
                sroSchedule = firstSro.Name;
                var items = await ListAsync(token, $"v2/SROItem?date={DateTime.Today:yyyy-MM-dd}&sro_id={firstSro.Id}", "srO_ITEM_ID", "srO_ITEM_DESC", ct);
                sroItem = items.FirstOrDefault(i => i.Id != 0).Name ?? "";
            }
        }

        // The unit is picked the same way as in FirstScheduleAsync, but for the sample's HS code.
        var units = await ListAsync(token, "v2/HS_UOM?hs_code=" + sample.HsCode + "&annexure_id=3", "uoM_ID", "description", ct);
        var unit = units.FirstOrDefault(u => u.Name.Length > 0 && rateText.Contains("per " + u.Name, StringComparison.OrdinalIgnoreCase)).Name ?? units.FirstOrDefault(u => u.Name.Length > 0).Name ?? "Numbers, pieces, units";

        var (percent, perUnit) = ParseRate(rateText);
        var value = sample.Value;
        var isFedInStMode = saleType.Contains("FED in ST Mode", StringComparison.OrdinalIgnoreCase);
        // With FED in ST Mode, the rupee amount is reported as FED; otherwise it is added to sales
        // tax. For example, "18% and Rs. 80 per Liter" on value 1000 gives tax 180 with FED 80, or
        // tax 260 with FED 0.
        var fed = isFedInStMode ? Math.Round(perUnit * 1m, 2) : 0m;
        var tax = Math.Round(value * percent / 100m + (isFedInStMode ? 0m : perUnit * 1m), 2);
        return new FbrLineItemInput(sample.HsCode, sample.Description, rateText, unit, 1m, value,
            sample.RetailPrice ? value : 0m, tax, 0m, 0m, 0m, sroSchedule, fed, 0m, saleType, sroItem);
    }

    /// <summary>
    /// Reads the first "N%" and the first "Rs", "Rs." or "rupees" amount from the rate text, with
    /// an invariant-culture parse. For example, "18% and Rs. 80 per Liter" gives (18, 80), and
    /// "Exempt" gives (0, 0).
    /// </summary>
    public static (decimal Percent, decimal PerUnit) ParseRate(string rate)
    {
        var percent = Regex.Match(rate, @"(\d+(?:\.\d+)?)\s*%") is { Success: true } rateMatch ? decimal.Parse(rateMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0m;
        var perUnit = Regex.Match(rate, @"(?:Rs\.?|rupees)\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase) is { Success: true } fedMatch ? decimal.Parse(fedMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0m;
        return (percent, perUnit);
    }

    /// <summary>
    /// A null error becomes "No reply from FBR." and the rejection prefix is removed. A "scenario
    /// does not exist" message also gets an explanation of how FBR assigns scenarios.
    /// </summary>
    private static string Plain(string? error)
    {
        var message = (error ?? "No reply from FBR.").Replace("FBR rejected the invoice: ", string.Empty).Trim();
        return message.Contains("scenario does not exist", StringComparison.OrdinalIgnoreCase)
            ? message + " — FBR assigns scenarios by the business activity and sector chosen for this NTN in its Digital Invoicing portal, and this one isn't assigned. If you make these sales, add that activity there; otherwise it doesn't need to pass."
            : message;
    }

    /// <summary>
    /// Fetches one reference list and maps each object to (Id, Name). The property names are
    /// matched exactly, case included. A missing or non-integer id becomes 0 and a missing
    /// description becomes an empty string. A failed lookup or a non-array reply gives an empty
    /// list.
    /// </summary>
    private async Task<IReadOnlyList<(int Id, string Name)>> ListAsync(string token, string path, string idName, string descName, CancellationToken ct)
    {
        var lookup = await fbr.GetReferenceAsync(token, path, ct);
        if (lookup.IsFailure) return Array.Empty<(int, string)>();

        try
        {
            using var document = JsonDocument.Parse(lookup.Value!);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<(int, string)>();
            return document.RootElement.EnumerateArray()
                .Where(row => row.ValueKind == JsonValueKind.Object)
                .Select(row => (row.TryGetProperty(idName, out var id) && id.TryGetInt32(out var value) ? value : 0,
                                row.TryGetProperty(descName, out var desc) ? desc.ToString().Trim() : string.Empty))
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<(int, string)>();
        }
    }

    /// <summary>
    /// Compares after collapsing runs of spaces and trimming the ends, ignoring case. Only the
    /// space character is treated as a separator.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(string.Join(' ', a.Split(' ', StringSplitOptions.RemoveEmptyEntries)), string.Join(' ', b.Split(' ', StringSplitOptions.RemoveEmptyEntries)), StringComparison.OrdinalIgnoreCase);
}
