using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Operations.EditMate;

/// <summary>
/// Reads and writes the value-carrying fields of a Standard assembly mate's
/// definition: its alignment, distance (metres) and angle (radians).
/// </summary>
internal readonly record struct MateDefinitionValues(
    int? Alignment, double? DistanceMeters, double? AngleRadians)
{
    internal const string AlignmentProperty = "MateAlignment";

    /// <summary>
    /// Reads only the values the spec asks to change. A value the definition does
    /// not carry reads as null.
    /// </summary>
    internal static MateDefinitionValues Read(object definition, EditMateSpec spec) => new(
        spec.Alignment is null ? null : AlignmentOf(definition),
        spec.DistanceMm    is null ? null
            : definition is IDistanceMateFeatureData d ? d.Distance : null,
        spec.AngleDeg      is null ? null
            : definition is IAngleMateFeatureData a    ? a.Angle : null
    );

    /// <summary>Values the spec asked for but the definition did not hand back.</summary>
    internal IReadOnlyList<string> UnreadableFor(EditMateSpec spec)
    {
        var missing = new List<string>();
        // Each entry names the interface or property that failed to yield a value, so the caller
        // can report what it could not read.
        if (spec.Alignment is not null && Alignment is null)
            missing.Add(AlignmentProperty);
        if (spec.DistanceMm is not null && DistanceMeters is null)
            missing.Add("IDistanceMateFeatureData");
        if (spec.AngleDeg is not null && AngleRadians is null)
            missing.Add("IAngleMateFeatureData");
        return missing;
    }

    /// <summary>
    /// Writes every requested change onto the definition in memory. Returns false
    /// as soon as one of them cannot be written.
    /// </summary>
    internal bool TryWriteRequested(object definition, EditMateSpec spec, out List<string> changes)
    {
        changes = new List<string>();

        if (spec.Alignment is { } alignment)
        {
            // Maps the spec's alignment to the swMateAlign_e integer the mate data interfaces
            // store, the same mapping add_mate uses.
            var value = Vellafen.FeatureEngine.Operations.AddMate.AddMateExecutor.AlignFrom(alignment);
            // Returns at the first refused write, so earlier changes stay written on the in-memory
            // definition and in the list; nothing here commits them.
            if (!TryWriteAlignment(definition, value)) return false;
            changes.Add($"alignment → {alignment}");
        }

        if (spec.DistanceMm is { } mm)
        {
            // Spec distances are millimetres; the definition stores metres, e.g. 25 mm is written
            // as 0.025.
            if (!TryWriteDistance(definition, UnitConvert.MmToMeters(mm))) return false;
            changes.Add($"distance → {mm:G} mm");
        }

        if (spec.AngleDeg is { } degrees)
        {
            // Spec angles are degrees; the definition stores radians, e.g. 90° is written as about
            // 1.5708.
            if (!TryWriteAngle(definition, UnitConvert.DegreesToRadians(degrees))) return false;
            changes.Add($"angle → {degrees:G}°");
        }

        return true;
    }

    internal string Describe()
    {
        var parts = new List<string>();
        if (Alignment is { } alignment)      parts.Add($"alignment {(swMateAlign_e)alignment}");
        // Converted back for display, so 0.025 m reads as "distance 25 mm".
        if (DistanceMeters is { } meters)    parts.Add($"distance {UnitConvert.MetersToMm(meters):G} mm");
        if (AngleRadians is { } radians)     parts.Add($"angle {UnitConvert.RadiansToDegrees(radians):G}°");
        // With nothing held, the text still reads naturally in a sentence about what was restored.
        return parts.Count == 0 ? "its prior definition" : string.Join(", ", parts);
    }

    /// <summary>
    /// Writes the held values back onto the feature's definition and commits it
    /// with ModifyDefinition. False when the definition could not be read, a value
    /// could not be written, or the commit was refused.
    /// </summary>
    internal bool RestoreOnto(IFeature feature, IModelDoc2 doc)
    {
        object? definition;
        // GetDefinition can throw on a feature that is no longer valid; that counts as an
        // unrestorable state, not an exception to the caller.
        try { definition = feature.GetDefinition(); }
        catch { return false; }
        if (definition is null) return false;

        var restored = true;
        // The else-if chain stops at the first failed write: once alignment fails, distance and
        // angle are not written back at all.
        if (Alignment is { } alignment && !TryWriteAlignment(definition, alignment))
            restored = false;
        else if (DistanceMeters is { } meters && !TryWriteDistance(definition, meters))
            restored = false;
        else if (AngleRadians is { } radians && !TryWriteAngle(definition, radians))
            restored = false;

        bool accepted;
        // ModifyDefinition is attempted even after a failed write, so any values that did write
        // are still committed to the feature.
        try   { accepted = feature.ModifyDefinition(definition, doc, null); }
        catch { accepted = false; }
        // Non-short-circuit & so the commit result still counts even when a value write already
        // failed; both must succeed for true.
        return restored & accepted;
    }

    /// <summary>
    /// Reads the alignment off whichever Standard mate data interface the
    /// definition implements; null when none applies or the accessor throws.
    /// </summary>
    internal static int? AlignmentOf(object definition)
    {
        try
        {
            // Pattern order matters only if a definition implements more than one interface; the
            // first matching case wins, here and in TryWriteAlignment.
            switch (definition)
            {
                case ICoincidentMateFeatureData m: return m.MateAlignment;
                case IConcentricMateFeatureData c: return c.MateAlignment;
                case IParallelMateFeatureData p:   return p.MateAlignment;
                case ITangentMateFeatureData t:    return t.MateAlignment;
                case IDistanceMateFeatureData d:   return d.MateAlignment;
                case IAngleMateFeatureData a:      return a.MateAlignment;
                case ISymmetricMateFeatureData s:  return s.MateAlignment;
                case IProfileCenterMateFeatureData pc: return pc.MateAlignment;
                case ICamFollowerMateFeatureData cf:   return cf.MateAlignment;
                case ISlotMateFeatureData sl:          return sl.MateAlignment;
                case IHingeMateFeatureData h:          return h.MateAlignment;
                case IScrewMateFeatureData sc:         return sc.MateAlignment;
            }
        }
        catch
        {
            // A throwing accessor reads as unreadable.
        }
        return null;
    }

    private static bool TryWriteAlignment(object definition, int alignment)
    {
        try
        {
            switch (definition)
            {
                case ICoincidentMateFeatureData m: m.MateAlignment = alignment; return true;
                case IConcentricMateFeatureData c: c.MateAlignment = alignment; return true;
                case IParallelMateFeatureData p:   p.MateAlignment = alignment; return true;
                case ITangentMateFeatureData t:    t.MateAlignment = alignment; return true;
                case IDistanceMateFeatureData d:   d.MateAlignment = alignment; return true;
                case IAngleMateFeatureData a:      a.MateAlignment = alignment; return true;
                case ISymmetricMateFeatureData sy: sy.MateAlignment = alignment; return true;
                case IProfileCenterMateFeatureData pc: pc.MateAlignment = alignment; return true;
                case ICamFollowerMateFeatureData cf:   cf.MateAlignment = alignment; return true;
                case ISlotMateFeatureData sl:          sl.MateAlignment = alignment; return true;
                case IHingeMateFeatureData h:          h.MateAlignment = alignment; return true;
                case IScrewMateFeatureData sc:         sc.MateAlignment = alignment; return true;
            }
        }
        catch
        {
            // A throwing setter counts as a refused write.
        }
        return false;
    }

    private static bool TryWriteDistance(object definition, double metres)
    {
        // A definition that is not a distance mate refuses the write rather than throwing; unlike
        // the alignment path, a throwing setter is not caught here.
        if (definition is not IDistanceMateFeatureData d) return false;
        d.Distance = metres;
        return true;
    }

    private static bool TryWriteAngle(object definition, double radians)
    {
        if (definition is not IAngleMateFeatureData a) return false;
        a.Angle = radians;
        return true;
    }
}
