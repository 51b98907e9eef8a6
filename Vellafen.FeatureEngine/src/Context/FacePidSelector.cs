using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Select a face durably: the pid is resolved through
/// <see cref="PersistentReferenceResolver.TryResolve"/> and the live face is then selected
/// with <c>EntityMarkSelector.TrySelect</c>.
/// </summary>
public static class FacePidSelector
{
    /// <summary>Select a face by durable pid. The pid is resolved read-only and the live entity
    /// is selected; a <paramref name="mark"/> of <c>-1</c> is treated as <c>0</c>.</summary>
    public static bool TrySelectFace(IModelDoc2? doc, string? pidBase64, bool append = false, int mark = 0)
    {
        try
        {
            if (!append)
                doc!.ClearSelection2(true);

            if (!TryResolveFace(doc, pidBase64, out IFace2? face) || face is null)
                return false;

            // A mark of -1 is mapped to 0 before it is passed to the selector.
            return EntityMarkSelector.TrySelect(doc!, face, append, mark == -1 ? 0 : mark);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a face entity for selection. When the pid fails to resolve,
    /// <see cref="TrySelectFace"/> returns <c>false</c> immediately.
    /// </summary>
    public static bool TryResolveFace(IModelDoc2? doc, string? pidBase64, out IFace2? face)
        => TryResolveFace(doc, pidBase64, out face, out _);

    /// <summary>
    /// As the two-argument overload, but also exposes the resolver's malformed-reason text.
    /// </summary>
    public static bool TryResolveFace(IModelDoc2? doc, string? pidBase64, out IFace2? face, out string? malformedReason)
    {
        bool ok = PersistentReferenceResolver.TryResolve(doc, pidBase64, out object? obj, out malformedReason);
        // A pid that resolves to a non-face entity gives a null face and false, while
        // malformedReason stays as the resolver left it.
        face = ok ? obj as IFace2 : null;
        return face is not null;
    }
}
