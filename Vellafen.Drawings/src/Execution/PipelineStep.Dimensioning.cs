/*
 * Declares the dimensioning checkpoints as sealed records nested in PipelineStep, several naming
 * the view they concern.
 */
namespace Vellafen.Drawings.Execution;

public abstract partial record PipelineStep
{
    public sealed record CuttingSection(string Label) : PipelineStep;

    public sealed record FittingExplodedView : PipelineStep;

    public sealed record DimensioningProgram : PipelineStep;

    /// <summary>
    /// Index and Total travel together so a view's position can be reported; nothing here checks
    /// their range.
    /// </summary>
    public sealed record DimensioningView(string View, int Index, int Total) : PipelineStep;

    public sealed record ReducingDimensions(string View, int Imported, int Kept) : PipelineStep;

    public sealed record ArrangingDimensions(string View) : PipelineStep;
}
