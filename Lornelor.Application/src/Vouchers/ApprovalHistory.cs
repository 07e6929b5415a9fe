using System.Text.Json;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>One decision already taken on an approval — who acted, when, and with what note.</summary>
public sealed record ApprovalStep(int Level, string Decision, string By, DateTime On, string? Note = null, string? ById = null);

/// <summary>Reads and appends the decisions taken on an approval, stored as a JSON list.</summary>
public static class ApprovalHistory
{
    /// <summary>
    /// One options instance serves both reading and writing, keeping the stored shape consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    public static List<ApprovalStep> Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        // Malformed JSON reads as an empty list, so a later Add then keeps only the new step.
        try { return JsonSerializer.Deserialize<List<ApprovalStep>>(json, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public static string Add(string? json, ApprovalStep step)
    {
        var steps = Read(json);
        steps.Add(step);
        return JsonSerializer.Serialize(steps, Json);
    }
}
