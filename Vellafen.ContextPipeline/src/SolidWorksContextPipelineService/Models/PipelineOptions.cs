/*
 * Timing and retry settings: debounce and check intervals in milliseconds, a retry limit, and a
 * request timeout in seconds.
 */
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class PipelineOptions
{
    public int DebounceMs { get; set; } = 750;
    public int CheckIntervalMs { get; set; } = 500;
    public int MaxRetries { get; set; } = 3;
    public int RequestTimeoutSeconds { get; set; } = 60;

}
