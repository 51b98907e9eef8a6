namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// One Hole Wizard feature's callout record: what the feature drills (shape/size/depth/counterbore/
/// countersink/thread), the standard + table it draws from, and how many holes it
/// instantiates. Immutable; built by <see cref="WizardHoleCalloutReader"/>.
/// </summary>
/// <remarks>
/// Lengths are meters and <see cref="CounterSinkAngleRadians"/> is radians (SolidWorks' own
/// units) - no conversion. Every field except
/// <see cref="Shape"/>/<see cref="Kind"/>/<see cref="Threaded"/> is nullable because Hole Wizard
/// only populates the dimensions the chosen callout actually has (a simple drill has no
/// counterbore).
/// </remarks>
public sealed record WizardHoleCallout
{
    /// <summary>What the drill is made of; drives <see cref="Kind"/> and <see cref="Threaded"/>.</summary>
    public required WizardHoleShape Shape { get; init; }

    /// <summary>
    /// <see cref="WizardHoleType.KindOf(WizardHoleShape)"/> classification: simple / tapered /
    /// counterbore / countersink / counterdrill / tapped / pipe_tapped / slot variants.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary><c>true</c> for tapped/pipe-tapped - the holes also carry a thread
    /// (<see cref="ThreadDiameterMeters"/>/<see cref="ThreadDepthMeters"/> where reported).</summary>
    public required bool Threaded { get; init; }

    /// <summary>Raw <see cref="T:SolidWorks.Interop.swconst.swWzdHoleTypes_e"/> value
    /// (<c>IWizardHoleFeatureData2.Type</c>); null when the call failed.</summary>
    public int? TypeCode { get; init; }

    /// <summary>The standard's name (e.g. "ANSI Inch", "Metric (ISO)").</summary>
    public string? Standard { get; init; }

    /// <summary>Raw standard id; null when the call failed.</summary>
    public int? StandardCode { get; init; }

    /// <summary>Fastener type name (e.g. "Socket Head", "Pan Head"); null when none is
    /// reported.</summary>
    public string? FastenerType { get; init; }

    /// <summary>Raw fastener type id; null when the call failed.</summary>
    public int? FastenerTypeCode { get; init; }

    /// <summary>"Fastener size" string as shown in the dialog (e.g. "M8", "#10", "0.25-20") -
    /// distinct from <see cref="DiameterMeters"/>, which is the numeric drill diameter.</summary>
    public string? Size { get; init; }

    /// <summary>Raw end-condition code (blind, through all, ...); null when the call failed.</summary>
    public int? EndCondition { get; init; }

    /// <summary>Drill diameter in meters. <c>HoleDiameter</c> preferred over the
    /// legacy <c>Diameter</c> field - falls back to <c>Diameter</c> when <c>HoleDiameter</c> is
    /// unset (0).</summary>
    public double? DiameterMeters { get; init; }

    /// <summary>Total drill depth in meters. <c>HoleDepth</c> preferred over the
    /// legacy <c>Depth</c> field (see <see cref="DiameterMeters"/>).</summary>
    public double? DepthMeters { get; init; }

    /// <summary>Counterbore diameter in meters; null for non-counterbored holes.</summary>
    public double? CounterBoreDiameterMeters { get; init; }

    /// <summary>Counterbore depth in meters; null otherwise.</summary>
    public double? CounterBoreDepthMeters { get; init; }

    /// <summary>Countersink diameter in meters; null for non-countersunk holes.</summary>
    public double? CounterSinkDiameterMeters { get; init; }

    /// <summary>Countersink angle in radians; null otherwise.</summary>
    public double? CounterSinkAngleRadians { get; init; }

    /// <summary>Raw tap type code; null when the call failed.</summary>
    public int? TapTypeCode { get; init; }

    /// <summary>Thread diameter in meters for tapped holes; null for simple
    /// drills.</summary>
    public double? ThreadDiameterMeters { get; init; }

    /// <summary>Thread depth in meters for tapped holes; null otherwise.</summary>
    public double? ThreadDepthMeters { get; init; }

    /// <summary>The thread class actually used (e.g. "6H").</summary>
    public string? ThreadClass { get; init; }

    /// <summary>How many holes this callout instantiates - <c>GetSketchPointCount()</c>; null
    /// when the call failed or reported none.</summary>
    public int? InstanceCount { get; init; }
}
