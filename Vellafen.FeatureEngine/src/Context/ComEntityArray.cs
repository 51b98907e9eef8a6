using System.Linq;
using System.Runtime.InteropServices;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Wraps entities for SolidWorks methods that take an array of
/// dispatch objects. Each entity is wrapped in a <see cref="DispatchWrapper"/>
/// so the array is marshalled as dispatch interfaces rather than as plain
/// VARIANTs, which such methods reject with DISP_E_TYPEMISMATCH.</summary>
public static class ComEntityArray
{
    /// <summary>
    /// The array is built eagerly so every wrapper exists before the SolidWorks call reads it.
    /// </summary>
    public static object Of(System.Collections.Generic.IEnumerable<object> entities)
        => entities.Select(entity => new DispatchWrapper(entity)).ToArray();
}
