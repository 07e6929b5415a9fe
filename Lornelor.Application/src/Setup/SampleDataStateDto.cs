namespace Lornelor.Application.Features.Setup;

/// <summary>
/// Whether this business's demo content can still be put in, and whether there is any to remove.
/// </summary>
/// <param name="CanAdd">Whether the demo content may be put in.</param>
/// <param name="HasSample">Whether there IS demo content to remove.</param>
public sealed record SampleDataStateDto(bool CanAdd, bool HasSample);
