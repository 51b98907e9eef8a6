/*
 * Holds the updated, deleted and unchanged counts reported by an incremental index run.
 */
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public class IncrementalIndexResult
{
    public int UpdatedCount { get; set; }

    public int DeletedCount { get; set; }

    public int UnchangedCount { get; set; }
}
