/*
 * Holds the outcome of resolving an open document, with the resolved path or an error alongside
 * the paths tried and the near-miss candidates, plus the selection and result modes used by the
 * probe tools.
 */
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

internal readonly record struct OpenDocumentResolution(
    string? ResolvedPath,
    IReadOnlyList<string> AttemptedPaths,
    IReadOnlyList<string> NearMissCandidates,
    string? Error = null)
{
    public string? ResolvedPath { get; init; } = ResolvedPath;
    public IReadOnlyList<string> AttemptedPaths { get; init; } = AttemptedPaths;
    public IReadOnlyList<string> NearMissCandidates { get; init; } = NearMissCandidates;
    public string? Error { get; init; } = Error;
    /// <summary>
    /// This is not a positional parameter, so it stays false unless it is set in an initializer or
    /// a with-expression.
    /// </summary>
    public bool AutoResolvedFromNearMiss { get; init; }
}

public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    /// <summary>
    /// None is first so a default value means no selection mode was given.
    /// </summary>
    internal enum SetSelectionMode
    {
        None,
        SketchPoint,
        NameAndEntityType,
        ModelCoordinates,
        FeatureName,
        Pid,
    }

    private enum ProbeResultDisposition
    {
        Raw,
        Stamped,
        StampedAndCached,
    }
}
