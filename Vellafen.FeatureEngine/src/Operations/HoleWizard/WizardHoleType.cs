using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Hole Wizard type classification: drill shape, profile family, and flat kind.
/// </summary>
public static class WizardHoleType
{
    /// <summary>Maps a raw <c>swWzdHoleTypes_e</c> value to the drill shape, or
    /// <see cref="WizardHoleShape.Unknown"/> for anything outside that table.</summary>
    public static WizardHoleShape ShapeOf(int type) => ShapeOf((swWzdHoleTypes_e)type);

    /// <inheritdoc cref="ShapeOf(int)"/>
    public static WizardHoleShape ShapeOf(swWzdHoleTypes_e type) => (int)type switch
    {
        // Legacy values 0-4 and their 5-9 twins.
        0 or 5 => WizardHoleShape.LegacySimple,
        1 or 6 => WizardHoleShape.LegacyTapered,
        2 or 7 => WizardHoleShape.LegacyCounterBored,
        3 or 8 => WizardHoleShape.LegacyCounterSunk,
        4 or 9 => WizardHoleShape.LegacyCounterDrilled,
        >= 10 and <= 21 => WizardHoleShape.CounterBore,
        24 or 29 or 30 or (>= 43 and <= 45) => WizardHoleShape.CounterSink,
        >= 22 and <= 28 => WizardHoleShape.Hole,
        (>= 31 and <= 36) or (>= 46 and <= 56) => WizardHoleShape.Tap,
        >= 37 and <= 42 => WizardHoleShape.PipeTap,
        >= 57 and <= 68 => WizardHoleShape.CounterBoreSlot,
        71 or (>= 76 and <= 79) or 90 => WizardHoleShape.CounterSinkSlot,
        >= 69 and <= 75 => WizardHoleShape.HoleSlot,
        _ => WizardHoleShape.Unknown,
    };

    /// <summary>Which profile family to use to rebuild this callout.</summary>
    public static HoleFamily FamilyOf(int type) => FamilyOf(ShapeOf(type));

    /// <inheritdoc cref="FamilyOf(int)"/>
    public static HoleFamily FamilyOf(swWzdHoleTypes_e type) => FamilyOf(ShapeOf(type));

    /// <inheritdoc cref="FamilyOf(int)"/>
    public static HoleFamily FamilyOf(WizardHoleShape shape) => shape switch
    {
        WizardHoleShape.Hole or WizardHoleShape.HoleSlot => HoleFamily.Simple,
        WizardHoleShape.CounterBore or WizardHoleShape.CounterBoreSlot => HoleFamily.Counterbore,
        WizardHoleShape.CounterSink or WizardHoleShape.CounterSinkSlot => HoleFamily.Countersink,
        WizardHoleShape.Tap => HoleFamily.Tap,
        WizardHoleShape.PipeTap => HoleFamily.PipeTap,
        _ => HoleFamily.Legacy,
    };

    /// <summary>Kind as a stable string: simple / tapered / counterbore / countersink /
    /// counterdrill / tapped / pipe_tapped / slot variants.</summary>
    public static string KindOf(int type) => KindOf(ShapeOf(type));

    /// <inheritdoc cref="KindOf(int)"/>
    public static string KindOf(swWzdHoleTypes_e type) => KindOf(ShapeOf(type));

    /// <inheritdoc cref="KindOf(int)"/>
    public static string KindOf(WizardHoleShape shape) => shape switch
    {
        WizardHoleShape.LegacySimple or WizardHoleShape.Hole => "simple",
        WizardHoleShape.LegacyTapered => "tapered",
        WizardHoleShape.LegacyCounterBored or WizardHoleShape.CounterBore => "counterbore",
        WizardHoleShape.LegacyCounterSunk or WizardHoleShape.CounterSink => "countersink",
        WizardHoleShape.LegacyCounterDrilled => "counterdrill",
        WizardHoleShape.CounterBoreSlot => "counterbore_slot",
        WizardHoleShape.CounterSinkSlot => "countersink_slot",
        WizardHoleShape.HoleSlot => "slot",
        WizardHoleShape.Tap => "tapped",
        WizardHoleShape.PipeTap => "pipe_tapped",
        _ => "unknown",
    };

    /// <summary><c>true</c> for tapped/pipe-tapped holes; every
    /// other shape is an unthreaded drill.</summary>
    public static bool IsThreaded(WizardHoleShape shape) => shape is WizardHoleShape.Tap or WizardHoleShape.PipeTap;
}
