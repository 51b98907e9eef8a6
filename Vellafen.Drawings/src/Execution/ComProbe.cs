using System;
using System.Collections.Generic;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads one fact out of SolidWorks, where a COM fault is a verdict about that
/// fact rather than about the whole document.
///
/// Any hand-off to the mutable graph starts at the same constructors and
/// accessors, and every one of them can raise. A probe
/// returns its neutral value and says so, and the caller decides what
/// an indeterminate fact is worth.
/// </summary>
internal static class ComProbe
{
    internal static T? Read<T>(Func<T?> read, string what, ICollection<string>? diagnostics)
    {
        // On a fault this returns default(T): null for reference types and nullable types, but
        // zero for a plain value type.
        try { return read(); }
        catch (Exception ex)
        {
            diagnostics?.Add(what + " could not be read from SolidWorks: " + ex.Message);
            return default;
        }
    }

    /// <returns><paramref name="whenUnreadable"/> when the read faults.</returns>
    internal static T Read<T>(Func<T> read, T whenUnreadable, string what, ICollection<string>? diagnostics)
    {
        // The caller picks the fallback, so a value type can report something other than zero.
        try { return read(); }
        catch (Exception ex)
        {
            diagnostics?.Add(what + " could not be read from SolidWorks: " + ex.Message);
            return whenUnreadable;
        }
    }
}
