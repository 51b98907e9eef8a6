using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The names drawing inspection reports in, shared by every place that reads a
/// placed view back.
///
/// Inspection is <c>Vellafen.Drawings.SldWorks/SldWorksDrawingBackend.Inspection</c>
/// and execution is <see cref="DrawingViewResolver"/>. One definition of view
/// type, dependent-view role, annotation visibility and dimension category
/// keeps the two from drifting apart.
/// </summary>
internal static class DrawingReadVocabulary
{
    /// <summary>
    /// What a dimension is measured in, handed to <c>DrawingDimension.Kind</c>.
    /// Constants because a literal that drifts from the assertion reads the
    /// wrong thing without failing anything.
    /// </summary>
    public const string AngularDimension = "angular";
    public const string LinearDimension = "linear";
    public const string DiameterDimension = "diameter";
    public const string RadialDimension = "radial";

    /// <summary>How a dependent view reads in inspection, naming its view.</summary>
    public static string DependentLabel(string type, string name) => DrawingViewLabels.DependentLabel(type, name);

    public static string ViewType(int typeRaw, string orientationName, string name)
    {
        // A leading asterisk is stripped, so "*Front" reads the same as "Front".
        var orientation = (orientationName ?? "").TrimStart('*').ToLowerInvariant();
        var viewName = (name ?? "").ToLowerInvariant();
        // For projected, named, standard and unrecognised types, the orientation name wins over
        // the view name, and the view's own kind is used only when neither yields an orientation.
        return typeRaw switch
        {
            3 => "detail",
            2 => "section",
            5 => "auxiliary",
            4 => Orientation(orientation) ?? Orientation(viewName) ?? "projected",
            7 => Orientation(orientation) ?? Orientation(viewName) ?? "named",
            6 => Orientation(orientation) ?? Orientation(viewName) ?? "standard",
            8 => "relative",
            9 => "detached",
            10 => "alternate_position",
            1 => "sheet",
            _ => Orientation(orientation) ?? Orientation(viewName) ?? $"unknown({typeRaw})",
        };
    }

    public static string? Orientation(string lower)
    {
        // The order of checks matters for names that contain two words: "Top Left" reads as
        // "left", and anything containing "iso" reads as isometric before any direction is
        // checked.
        if (lower.Contains("iso"))
        {
            return "isometric";
        }

        if (lower.Contains("front"))
        {
            return "front";
        }

        if (lower.Contains("back") || lower.Contains("rear"))
        {
            return "back";
        }

        if (lower.Contains("right"))
        {
            return "right";
        }

        if (lower.Contains("left"))
        {
            return "left";
        }

        if (lower.Contains("top"))
        {
            return "top";
        }

        if (lower.Contains("bottom"))
        {
            return "bottom";
        }

        // Deliberately no default here: the caller must be able to tell "this
        // view was named Front" apart from "no orientation was found".
        return null;
    }

    /// <summary>
    /// This one table serves both directions, so a name added here becomes readable and writable
    /// together.
    /// </summary>
    private static readonly (swAnnotationVisibilityState_e Value, string Name)[] AnnotationVisibilities =
    [
        (swAnnotationVisibilityState_e.swAnnotationVisible, "visible"),
        (swAnnotationVisibilityState_e.swAnnotationHalfHidden, "half_hidden"),
        (swAnnotationVisibilityState_e.swAnnotationHidden, "hidden"),
    ];

    /// <summary>
    /// An unmatched raw value gives "unknown", which is not in the table, so
    /// AnnotationVisibilityState("unknown") returns null.
    /// </summary>
    public static string AnnotationVisibility(int raw)
        => AnnotationVisibilities.Where(known => (int)known.Value == raw).Select(known => known.Name).FirstOrDefault() ?? "unknown";

    /// <summary>
    /// The raw state for a visibility name, or none when the name is not one.
    ///
    /// The inverse of <see cref="AnnotationVisibility"/>, kept with this
    /// class's other raw↔name pairs, where it cannot drift from what
    /// inspection reports.
    /// </summary>
    public static int? AnnotationVisibilityState(string name)
        => AnnotationVisibilities.Where(known => known.Name == name).Select(known => (int?)known.Value).FirstOrDefault();

    /// <summary>
    /// Horizontal, vertical and scalar linear dimensions all report as "linear", so inspection does
    /// not tell them apart; unlisted types keep their raw number, for example "dim(12)".
    /// </summary>
    public static string DimensionType(int raw) => raw switch
    {
        (int)swDimensionType_e.swLinearDimension => LinearDimension,
        (int)swDimensionType_e.swHorLinearDimension => LinearDimension,
        (int)swDimensionType_e.swVertLinearDimension => LinearDimension,
        (int)swDimensionType_e.swScalarDimension => LinearDimension,
        (int)swDimensionType_e.swAngularDimension => AngularDimension,
        (int)swDimensionType_e.swDiameterDimension => DiameterDimension,
        (int)swDimensionType_e.swRadialDimension => RadialDimension,
        (int)swDimensionType_e.swOrdinateDimension => "ordinate",
        (int)swDimensionType_e.swHorOrdinateDimension => "ordinate",
        (int)swDimensionType_e.swVertOrdinateDimension => "ordinate",
        (int)swDimensionType_e.swChamferDimension => "chamfer",
        (int)swDimensionType_e.swArcLengthDimension => "arc_length",
        _ => $"dim({raw})",
    };
}
