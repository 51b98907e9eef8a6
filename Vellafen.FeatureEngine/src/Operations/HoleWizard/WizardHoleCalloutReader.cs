using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Reads a Hole Wizard feature's callout record off
/// <see cref="IWizardHoleFeatureData2"/>.
/// </summary>
/// <remarks>
/// Every optional member is read through its own tolerant member call: a member that throws - or
/// returns an empty / sentinel value - just leaves that callout field null, never the whole read,
/// so a feature this host can't fully introspect still yields whatever it could get.
/// </remarks>
public static class WizardHoleCalloutReader
{
    /// <summary>
    /// Reads <paramref name="data"/>'s callout record. Throws <see cref="ArgumentNullException"/>
    /// on null input; a member that fails at runtime only leaves its own field null.
    /// </summary>
    public static WizardHoleCallout Read(IWizardHoleFeatureData2 data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var typeCode = Number(() => data.Type);
        // A failed Type read yields Unknown, so Kind becomes "unknown" and Threaded false; those
        // three fields are always set.
        var shape = typeCode is { } code
            ? WizardHoleType.ShapeOf(code)
            : WizardHoleShape.Unknown;

        return new WizardHoleCallout
        {
            Shape = shape,
            Kind = WizardHoleType.KindOf(shape),
            Threaded = WizardHoleType.IsThreaded(shape),
            TypeCode = typeCode,

            Standard = Text(() => data.Standard),
            StandardCode = Number(() => data.Standard2),
            FastenerType = Text(() => data.FastenerType),
            FastenerTypeCode = Number(() => data.FastenerType2),
            Size = Text(() => data.FastenerSize),
            EndCondition = Number(() => data.EndCondition),

            DiameterMeters = Positive(() => data.HoleDiameter) ?? Positive(() => data.Diameter),
            DepthMeters = Positive(() => data.HoleDepth) ?? Positive(() => data.Depth),
            CounterBoreDiameterMeters = Positive(() => data.CounterBoreDiameter),
            CounterBoreDepthMeters = Positive(() => data.CounterBoreDepth),
            CounterSinkDiameterMeters = Positive(() => data.CounterSinkDiameter),
            CounterSinkAngleRadians = Positive(() => data.CounterSinkAngle),

            TapTypeCode = Number(() => data.TapType),
            ThreadDiameterMeters = Positive(() => data.ThreadDiameter),
            ThreadDepthMeters = Positive(() => data.ThreadDepth),
            ThreadClass = Text(() => data.ThreadClass),

            InstanceCount = (int?)Positive(() => data.GetSketchPointCount()),
        };
    }

    /// <summary>Trimmed non-empty string, or null when the member throws / returns blank.</summary>
    private static string? Text(Func<string?> read)
    {
        // Whitespace-only counts as blank, so this never returns an empty string.
        try { var s = read(); return string.IsNullOrWhiteSpace(s) ? null : s.Trim(); }
        catch { return null; }
    }

    /// <summary>The value, or null when the member throws.</summary>
    private static int? Number(Func<int> read)
    {
        // Unlike Positive, this keeps 0 and negative codes because 0 is a real code (ShapeOf maps
        // it to LegacySimple).
        try { return read(); }
        catch { return null; }
    }

    /// <summary>Finite, strictly-positive value, or null when the member throws / is 0 / non-finite.</summary>
    private static double? Positive(Func<double> read)
    {
        // Zero, NaN and infinity count as unset, which is what lets the caller's ?? fall back to
        // the legacy field: HoleDiameter 0 with Diameter 0.0085 yields 0.0085.
        try { var v = read(); return double.IsFinite(v) && v > 0 ? v : null; }
        catch { return null; }
    }

    /// <summary>The value, or null when the member throws / is non-positive.</summary>
    private static int? Positive(Func<int> read)
    {
        // A count of 0 or less reads as null, the same as a failed call.
        try { var v = read(); return v > 0 ? v : null; }
        catch { return null; }
    }
}
