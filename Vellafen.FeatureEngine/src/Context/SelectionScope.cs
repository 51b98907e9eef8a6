using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Disposable wrapper around a SelectByID2 selection. Disposing the
/// scope clears the selection so the next consumer starts fresh;
/// callers read the selection while the scope is alive.
///
/// Two variants:
///   * <see cref="SelectByPid(IModelDoc2, string, string, int, bool)"/>
///     — throws on miss and returns a scope that clears the selection
///     on dispose.
///   * <see cref="TrySelectByPid"/> — returns <c>bool</c> instead of
///     throwing; no scope is created.
/// </summary>
public sealed class SelectionScope : IDisposable
{
    private readonly IModelDoc2 _doc;
    private bool _disposed;

    private SelectionScope(IModelDoc2 doc) => _doc = doc;

    /// <summary>
    /// Start a scope: clear the selection (unless appending), then select
    /// the named entity. Throws on miss.
    /// </summary>
    public static SelectionScope SelectByPid(
        IModelDoc2 doc,
        string pid,
        string entityType,
        int mark = 0,
        bool addToSelection = false)
    {
        // The scope is built before selecting, but a failed select throws before it is returned,
        // so nothing disposes it and the selection is not cleared on that path.
        var scope = new SelectionScope(doc);
        // When appending, the existing selection is kept and SelectByID2 adds to it with Append
        // set to true.
        if (!addToSelection)
            doc.ClearSelection2(true);

        var ext = doc.Extension;
        // Coordinates are zero because the entity is picked by name and type alone, not by a point
        // on the model.
        var ok = ext.SelectByID2(
            Name: pid,
            Type: entityType,
            X: 0d, Y: 0d, Z: 0d,
            Append: addToSelection,
            Mark: mark,
            Callout: null,
            SelectOption: (int)swSelectOption_e.swSelectOptionDefault);

        if (!ok)
            throw new InvalidOperationException(
                $"SelectByID2 failed: type={entityType}, pid={pid}");

        return scope;
    }

    /// <summary>
    /// Non-throwing variant: clears the selection (unless appending),
    /// selects the named entity and reports whether it was found.
    /// </summary>
    public static bool TrySelectByPid(
        IModelDoc2 doc,
        string pid,
        string entityType,
        int mark = 0,
        bool addToSelection = false)
    {
        // Same clear-then-select order as SelectByPid; the caller owns clearing the selection
        // afterwards since no scope exists.
        if (!addToSelection)
            doc.ClearSelection2(true);

        var ext = doc.Extension;
        return ext.SelectByID2(
            Name: pid,
            Type: entityType,
            X: 0d, Y: 0d, Z: 0d,
            Append: addToSelection,
            Mark: mark,
            Callout: null,
            SelectOption: (int)swSelectOption_e.swSelectOptionDefault);
    }

    public void Dispose()
    {
        // Repeat Dispose calls are no-ops, so a using block plus an explicit Dispose clears only
        // once.
        if (_disposed) return;
        _disposed = true;
        // Clear selection — next consumer starts fresh.
        try { _doc.ClearSelection2(true); } catch { /* doc may be closed */ }
    }
}
