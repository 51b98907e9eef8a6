/*
 * Declares the annotation, saving, bill-of-materials and balloon checkpoints as sealed
 * PipelineStep records with value equality.
 */
namespace Vellafen.Drawings.Execution;

public abstract partial record PipelineStep
{
    public sealed record WritingAnnotations : PipelineStep;

    public sealed record CheckingOverlaps : PipelineStep;

    public sealed record Saving(string File) : PipelineStep;

    public sealed record InsertingBom : PipelineStep;

    public sealed record BallooningViews : PipelineStep;

    /// <summary>
    /// Items is nullable, so this step can be reported without any item count.
    /// </summary>
    public sealed record FindingBalloonAttachments(int? Items) : PipelineStep;

    public sealed record ScanningBalloonAttachments(string View) : PipelineStep;

    public sealed record PlacingBalloons(string View, int Count) : PipelineStep;
}
