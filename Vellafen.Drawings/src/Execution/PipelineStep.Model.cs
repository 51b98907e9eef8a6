/*
 * Declares the model and layout checkpoints as sealed PipelineStep records, whose fields carry the
 * file, sheet size or view to report.
 */
namespace Vellafen.Drawings.Execution;

public abstract partial record PipelineStep
{
    public sealed record OpeningModel(string File) : PipelineStep;

    public sealed record ExplodingAssembly : PipelineStep;

    public sealed record CreatingSheet(string Size) : PipelineStep;

    public sealed record PlacingView(string Kind, string Label) : PipelineStep;

    public sealed record SolvingLayout : PipelineStep;
}
