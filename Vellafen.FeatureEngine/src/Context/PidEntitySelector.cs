using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Performs the single <c>IEntity.Select2</c> an op's contract grants for entity consumption.
///
/// The resolved entity is selected through the <c>IEntity</c> interface first; when it is not an
/// <c>IEntity</c>, or that call fails or throws, the selection is retried late-bound.
/// </summary>
internal static class PidEntitySelector
{
    /// <summary>
    /// Wire entry point: fail-soft. Returns false when the consumed id does not resolve or will not
    /// select, and the caller then falls back to its own geometric <c>SelectByID2</c> selector.
    /// </summary>
    internal static bool TrySelectByPid(IModelDoc2 doc, string pidBase64, bool append, int mark)
        => TrySelectByPid(doc, pidBase64, append, mark, out _);

    /// <summary>
    /// Fail-soft, but says WHY a consumed pid fell over. <paramref name="malformedReason"/> is non-null
    /// exactly when the id never decoded.
    /// </summary>
    internal static bool TrySelectByPid(
        IModelDoc2 doc, string pidBase64, bool append, int mark, out string? malformedReason)
    {
        // The resolver yields null entity on every failure; the null check keeps the pattern
        // variable usable below.
        if (!PersistentReferenceResolver.TryResolve(doc, pidBase64, out var entity, out malformedReason) || entity is null)
        {
            return false;
        }

        if (entity is IEntity selectable)
        {
            try
            {
                // A false return from Select2 falls through to the late-bound attempt, the same as
                // an exception.
                if (selectable.Select2(append, mark))
                {
                    return true;
                }
            }
            catch
            {
                // fall through to the late-bound path
            }
        }

        // Reached for non-IEntity results and for failed interface selections, so the late-bound
        // call may be a second attempt.
        return LateBoundSelection.TrySelect2LateBound(entity, append, mark);
    }
}
