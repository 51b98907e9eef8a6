/*
 * OpenSearch connection settings: the endpoint and region start empty, and the chunk and snapshot
 * indexes have default names.
 */
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class OpenSearchOptions
{
    public string Endpoint { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string IndexName { get; set; } = "vellafen-chunks";
    public string SnapshotIndexName { get; set; } = "vellafen-snapshots";
}
