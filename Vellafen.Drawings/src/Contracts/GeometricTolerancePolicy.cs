using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The deployment switch for geometric-tolerance annotations (datum feature symbols,
/// feature control frames, datum targets) on generated drawings. Off by default.
/// </summary>
public static class GeometricTolerancePolicy
{
    /// <summary>
    /// Environment variable that turns the annotations on for a deployment or batch run,
    /// e.g. <c>VELLAFEN_DRAWINGS_GDT=1</c>.
    /// </summary>
    public const string EnvVarName = "VELLAFEN_DRAWINGS_GDT";

    /// <summary>Why a geometric-tolerance operation declines when the switch is off.</summary>
    public const string DisabledReason =
        "geometric tolerancing is off in this build — VELLAFEN does not place datum feature symbols, feature control frames or datum targets; state the control in a note or add it in SolidWorks";

    /// <summary>The environment switch, read through the one parser the engine uses everywhere.</summary>
    public static bool IsEnabled() => FeatureEngineEnvKeys.IsEnabled(EnvVarName, false);

    /// <summary>Whether <paramref name="tool"/> is one of the geometric-tolerance tools this switch governs.</summary>
    public static bool IsGeometricToleranceTool(string tool)
        => tool is "add_geometric_tolerance" or "add_datum_tag";
}
