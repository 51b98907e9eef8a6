using System.Reflection;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Calls <c>Select4</c> and <c>Select2</c> late-bound on the raw COM object.
/// </summary>
internal static class LateBoundSelection
{
    /// <returns>True only when the call returned True; a thrown or non-True result is False.</returns>
    internal static bool TrySelect4LateBound(object raw, bool append, object? selectData = null)
    {
        object? value;
        try
        {
            // InvokeMember dispatches by name at run time, so the call works on an object whose
            // static type exposes no Select4.
            value = raw.GetType().InvokeMember(
                "Select4",
                BindingFlags.InvokeMethod,
                binder: null,
                target: raw,
                args: new[] { (object)append, selectData });
        }
        catch
        {
            // Any exception, including a missing member or a COM failure, is reported as not
            // selected.
            return false;
        }

        // A null or non-bool return also counts as not selected.
        return value is bool b && b;
    }

    /// <returns>True only when the call returned True; a thrown or non-True result is False.</returns>
    internal static bool TrySelect2LateBound(object raw, bool append, int mark)
    {
        object? value;
        try
        {
            // Arguments are boxed in declared order: append, then mark.
            value = raw.GetType().InvokeMember(
                "Select2",
                BindingFlags.InvokeMethod,
                binder: null,
                target: raw,
                args: new object[] { append, mark });
        }
        catch
        {
            return false;
        }

        return value is bool b && b;
    }
}
