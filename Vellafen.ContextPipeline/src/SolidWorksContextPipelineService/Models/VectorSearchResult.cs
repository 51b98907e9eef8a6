/*
 * One vector search hit: its id, a score, and a payload dictionary that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class VectorSearchResult
{
    public string Id { get; set; } = string.Empty;
    public Dictionary<string, object?> Payload { get; set; } = new();
    public float Score { get; set; }
}
