/*
 * Extraction settings, which hold only a default view type of 7.
 */
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class ExtractionOptions
{
    public int DefaultViewType { get; set; } = 7;
}
