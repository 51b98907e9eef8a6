/*
 * A text chunk keyed by ChunkKey, with metadata in Payload; the text and payload default to empty
 * instead of null.
 */
using System.Collections.Generic;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class VellafenChunk
{
    public string ChunkKey { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public Dictionary<string, object?> Payload { get; set; } = new();
}
