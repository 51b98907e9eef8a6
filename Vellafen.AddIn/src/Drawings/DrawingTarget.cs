using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// This is a value type with init-only members, so a copy never changes the caller's target.
/// </summary>
internal readonly struct DrawingTarget
{
    /// <summary>
    /// Kind and Path are read together to find the file that is being written.
    /// </summary>
    public DrawingTargetKind Kind { get; init; }

    /// <summary>
    /// This is a path even for a session draft; IsSessionDraft tells the two apart.
    /// </summary>
    public string Path { get; init; }

    /// <summary>
    ///     Whether the target is a session draft rather than a saved file.
    /// </summary>
    public bool IsSessionDraft { get; init; }

    /// <summary>
    /// This is the plan the write followed.
    /// </summary>
    public DrawingPlan Plan { get; init; }

    /// <summary>
    ///     The views SolidWorks added on this call, named as their files exist after the write. Empty for a path that created none, so proof against a created drawing cannot
    ///     answer for a refused one.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> CreatedViews { get; init; }
}
