using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The open documents holding unsaved work, and whether the walk that listed them finished.
/// </summary>
internal readonly record struct UnsavedWorkReport(IReadOnlyList<string> Documents, bool Certain)
{
    /// <summary>
    /// This is a shortcut for logging. It assumes Documents is never null.
    /// </summary>
    internal int Count => Documents.Count;
}
