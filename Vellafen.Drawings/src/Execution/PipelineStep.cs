namespace Vellafen.Drawings.Execution;

/// <summary>
/// One observable checkpoint of the drawing run pipeline. Steps carry
/// the facts the host needs to report progress.
/// </summary>
public abstract partial record PipelineStep;
