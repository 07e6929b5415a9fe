using System.Text.Json;
using Lornelor.Shared;

namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// One JSON-out call to the AI model with a system prompt, a user prompt, and a response schema.
/// </summary>
public interface IAiChatClient
{
    /// <summary>Whether the client is set up.</summary>
    bool IsSetUp { get; }

    /// <summary>
    /// Sends one request and returns the model's JSON text.
    /// </summary>
    Task<Result<string>> CompleteJsonAsync(
        string systemPrompt,
        string userPrompt,
        IReadOnlyDictionary<string, JsonElement> schema,
        CancellationToken cancellationToken);
}
