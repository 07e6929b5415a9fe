// Stand-in for FBR's Digital Invoicing API (gw.fbr.gov.pk): posting invoices, the registration-type
// and active-taxpayer checks, and the reference endpoints. Called in-process; it reads the posted
// invoice JSON, refuses a body that isn't an invoice the way FBR does (validationResponse "Invalid"
// with the reasons), and numbers an accepted one from the seller's NTN, the invoice date and a
// running count. Its taxpayers and reference rows come from fbr-standin.json (FbrStandInTable).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Stubs;

public sealed class FbrInvoiceStandIn(FbrStandInTable table, ISettingsService settings) : IFbrInvoiceService
{
    public async Task<Result<FbrInvoicePostResult>> PostInvoiceAsync(string fbrInvoiceJson, CancellationToken cancellationToken = default)
    {
        var configured = await EnsureConfiguredAsync(cancellationToken);
        if (configured.IsFailure) return Result.Failure<FbrInvoicePostResult>(configured.Error);
        var url = (await settings.GetAsync(FbrSettingKeys.ApiUrl, string.Empty, cancellationToken))!.Trim();
        var token = (await settings.GetAsync(FbrSettingKeys.ApiToken, string.Empty, cancellationToken))!.Trim();
        return await PostInvoiceToUrlAsync(url, token, fbrInvoiceJson, cancellationToken);
    }

    public async Task<Result<FbrInvoicePostResult>> PostInvoiceToUrlAsync(string apiUrl, string bearerToken, string fbrInvoiceJson, CancellationToken cancellationToken = default)
    {
        var reply = await PostRawToUrlAsync(apiUrl, bearerToken, fbrInvoiceJson, cancellationToken);
        if (reply.IsFailure) return Result.Failure<FbrInvoicePostResult>(reply.Error);
        if (reply.Value.StatusCode is < 200 or > 299 && !reply.Value.Body.Contains("validationResponse", StringComparison.OrdinalIgnoreCase))
            return Result.Failure<FbrInvoicePostResult>($"FBR answered {reply.Value.StatusCode}: {reply.Value.Body}");
        return FbrInvoiceResponseParser.Parse(reply.Value.Body);
    }

    /// <summary>
    /// apiUrl is only checked against FbrAddress and never contacted, and the cancellation token is
    /// ignored. Any non-blank token is accepted and Answer builds the reply in-process, whereas
    /// FBR's service receives the post over the network and checks the token itself.
    /// </summary>
    public Task<Result<FbrRawReply>> PostRawToUrlAsync(string apiUrl, string bearerToken, string fbrInvoiceJson, CancellationToken cancellationToken = default)
    {
        // The token goes to FBR's own address only.
        if (!FbrAddress.IsAllowed(apiUrl))
            return Task.FromResult(Result.Failure<FbrRawReply>(FbrAddress.NotAllowedMessage));
        if (string.IsNullOrWhiteSpace(bearerToken))
            return Task.FromResult(Result.Success(new FbrRawReply(401, "{\"fault\":\"Invalid Credentials\"}")));
        return Task.FromResult(Result.Success(Answer(fbrInvoiceJson)));
    }

    public async Task<Result> EnsureConfiguredAsync(CancellationToken cancellationToken = default)
    {
        var url = (await settings.GetAsync(FbrSettingKeys.ApiUrl, string.Empty, cancellationToken))?.Trim();
        var token = (await settings.GetAsync(FbrSettingKeys.ApiToken, string.Empty, cancellationToken))?.Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
            return Result.Failure("FBR is not set up. Open Company → FBR Settings and save the API URL and token first.");
        return FbrAddress.IsAllowed(url) ? Result.Success() : Result.Failure(FbrAddress.NotAllowedMessage);
    }

    public Task<Result<string>> GetRegistrationTypeAsync(string bearerToken, string registrationNo, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bearerToken)) return Unauthorised();
        var found = table.FindTaxpayer(registrationNo);
        var body = new JsonObject
        {
            ["statuscode"] = found is null ? "01" : "00",
            ["REGISTRATION_NO"] = registrationNo.Trim(),
            ["REGISTRATION_TYPE"] = found?.Type ?? "Unregistered",
        };
        return Task.FromResult(Result.Success(body.ToJsonString()));
    }

    public Task<Result<string>> GetActiveTaxpayerStatusAsync(string bearerToken, string registrationNo, DateTime date, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bearerToken)) return Unauthorised();
        var active = table.FindTaxpayer(registrationNo)?.Active == true;
        var body = new JsonObject
        {
            ["status code"] = active ? "00" : "01",
            ["status"] = active ? "Active" : "In-Active",
        };
        return Task.FromResult(Result.Success(body.ToJsonString()));
    }

    public Task<Result<string>> GetReferenceAsync(string bearerToken, string pathAndQuery, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bearerToken)) return Unauthorised();
        var rows = table.Reference(pathAndQuery);
        return Task.FromResult(rows is null
            ? Result.Failure<string>($"FBR answered 404 for {pathAndQuery}.")
            : Result.Success(rows.ToJsonString()));
    }

    static Task<Result<string>> Unauthorised() =>
        Task.FromResult(Result.Failure<string>("FBR answered 401: the token was refused."));

    /// <summary>FBR's reply to one posted body: the reasons it is not an invoice, or its number.</summary>
    FbrRawReply Answer(string json)
    {
        JsonObject invoice;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject parsed) return Invalid(400, "0001", "The request is not an invoice.");
            invoice = parsed;
        }
        catch (JsonException)
        {
            return Invalid(400, "0001", "The request is not valid JSON.");
        }

        var errors = new List<string>();
        string Text(JsonNode? node, string name) =>
            node?.AsObject().FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value?.ToString().Trim() ?? "";

        foreach (var field in new[] { "invoiceType", "invoiceDate", "sellerNTNCNIC", "sellerBusinessName", "sellerProvince", "buyerRegistrationType" })
            if (Text(invoice, field).Length == 0) errors.Add($"{field} is required.");

        var seller = new string(Text(invoice, "sellerNTNCNIC").Where(char.IsDigit).ToArray());
        if (seller.Length > 0 && seller.Length is not (7 or 13))
            errors.Add("Seller NTN/CNIC must be 7 or 13 digits.");
        var dateText = Text(invoice, "invoiceDate");
        var dated = DateTime.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
        if (dateText.Length > 0 && !dated)
            errors.Add("Invoice date must be in yyyy-MM-dd format.");

        var buyerType = Text(invoice, "buyerRegistrationType");
        var buyer = table.FindTaxpayer(Text(invoice, "buyerNTNCNIC"));
        if (buyerType.Equals("Registered", StringComparison.OrdinalIgnoreCase) && buyer is { Type: var type }
            && !type.Equals("Registered", StringComparison.OrdinalIgnoreCase))
            errors.Add($"Buyer {buyer.RegistrationNo} is not registered for sales tax.");

        if (invoice["items"] is not JsonArray items || items.Count == 0)
        {
            errors.Add("The invoice has no items.");
            return Invalid(200, "0002", string.Join(" ", errors));
        }

        // Each line is checked on its own, as FBR reports them by itemSNo.
        var lines = new List<(int No, string? Error)>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i] as JsonObject;
            var problems = new List<string>();
            if (item is null) problems.Add("The line is not an item.");
            else
            {
                foreach (var field in new[] { "hsCode", "productDescription", "rate", "uoM" })
                    if (Text(item, field).Length == 0) problems.Add($"{field} is required.");
                if (!decimal.TryParse(Text(item, "quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
                    problems.Add("quantity must be more than zero.");
                var hs = Text(item, "hsCode");
                var uom = Text(item, "uoM");
                if (hs.Length > 0 && uom.Length > 0 && table.Reference("v2/HS_UOM?hs_code=" + hs) is { Count: > 0 } units
                    && !units.Any(u => string.Equals(Text(u, "description"), uom, StringComparison.OrdinalIgnoreCase)))
                    problems.Add($"UoM {uom} is not valid for HS code {hs}.");
            }
            lines.Add((i + 1, problems.Count == 0 ? null : string.Join(" ", problems)));
        }

        if (errors.Count > 0 || lines.Any(l => l.Error is not null))
        {
            var statuses = new JsonArray();
            foreach (var (no, error) in lines)
                statuses.Add(new JsonObject
                {
                    ["itemSNo"] = no.ToString(CultureInfo.InvariantCulture),
                    ["statusCode"] = error is null ? "00" : "01",
                    ["status"] = error is null ? "Valid" : "Invalid",
                    ["errorCode"] = error is null ? "" : "0003",
                    ["error"] = error ?? "",
                });
            return new FbrRawReply(200, new JsonObject
            {
                ["validationResponse"] = new JsonObject
                {
                    ["statusCode"] = "01",
                    ["status"] = "Invalid",
                    ["errorCode"] = errors.Count > 0 ? "0002" : "",
                    ["error"] = string.Join(" ", errors),
                    ["invoiceStatuses"] = statuses,
                },
            }.ToJsonString());
        }

        var number = $"{seller}DI{date:yyyyMMdd}{table.NextCount(seller, date):D4}";
        var accepted = new JsonArray();
        foreach (var (no, _) in lines)
            accepted.Add(new JsonObject
            {
                ["itemSNo"] = no.ToString(CultureInfo.InvariantCulture),
                ["statusCode"] = "00",
                ["status"] = "Valid",
                ["invoiceNo"] = $"{number}-{no}",
                ["errorCode"] = "",
                ["error"] = "",
            });
        return new FbrRawReply(200, new JsonObject
        {
            ["invoiceNumber"] = number,
            ["dated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["validationResponse"] = new JsonObject
            {
                ["statusCode"] = "00",
                ["status"] = "Valid",
                ["error"] = "",
                ["invoiceStatuses"] = accepted,
            },
        }.ToJsonString());
    }

    static FbrRawReply Invalid(int status, string code, string error) =>
        new(status, new JsonObject
        {
            ["validationResponse"] = new JsonObject
            {
                ["statusCode"] = "01",
                ["status"] = "Invalid",
                ["errorCode"] = code,
                ["error"] = error,
            },
        }.ToJsonString());
}
