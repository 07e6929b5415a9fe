/*
 * Keeps a Months dictionary mapping string keys to Guid values.
 */
namespace Lornelor.Application.Features.Fbr;

using System;
using System.Collections.Generic;

public sealed record FedPostings
{
    public Dictionary<string, Guid> Months { get; init; }
}
