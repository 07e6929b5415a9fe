using System.Text.Json;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Reads the project-document register out of <c>Project.DocumentsJson</c>; a JSON <c>null</c> yields an
/// empty register.
/// </summary>
internal static class ProjectStore
{
    /// <summary>
    /// A null string or malformed JSON throws here instead of yielding an empty register.
    /// </summary>
    public static List<ProjectDocument> Documents(string json) =>
        JsonSerializer.Deserialize<List<ProjectDocument>>(json) ?? new();
}
