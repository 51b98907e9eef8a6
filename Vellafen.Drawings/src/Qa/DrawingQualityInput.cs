using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Qa;

/// <summary>Inputs for the drafting-capability validator. Every field is
/// optional.</summary>
public sealed class DrawingQualityInput
{
    /// <summary>
    /// Extents of the model, in millimetres.
    /// </summary>
    public double[]? ModelBoundingBoxMm { get; init; }
    public double? SheetThicknessMm { get; init; }
    /// <summary>
    /// Defaults to Nothing when the caller sets no requested outcome.
    /// </summary>
    public RequestedOutcome Requested { get; init; } = RequestedOutcome.Nothing;
    /// <summary>
    /// An unset value takes the enum's zero member.
    /// </summary>
    public LinearUnitKind DocumentUnit { get; init; }
    public bool SectionRequired { get; init; }
    /// <summary>
    /// Defaults to "machined" when no part type is given.
    /// </summary>
    public string PartType { get; init; } = "machined";
    public string? ModelMaterial { get; init; }

    /// <summary>True when the model is revolved.</summary>
    public bool ModelHasRevolvedGeometry { get; init; }

    /// <summary>True/false when the feature tree has (or has no) circular
    /// features; null when the caller could not inspect the part.</summary>
    public bool? ModelHasCircularFeatures { get; init; }

    /// <summary>The geometry index, when one was built for this drawing.</summary>
    public ModelGeometryIndex? Geometry { get; init; }

    /// <summary>Requested company identity fields. Optional: when empty the
    /// drawing is a generic (non-company) drawing.</summary>
    public string? DrawingNumber { get; init; }
    /// <summary>
    /// Like DrawingNumber, optional; empty means no company identity was requested.
    /// </summary>
    public string? Title { get; init; }
    /// <summary>
    /// Optional name of the drafting standard; Standard holds the selected standard itself.
    /// </summary>
    public string? DraftingStandard { get; init; }

    /// <summary>The company drafting standard behind this drawing, when one was
    /// selected and installed.</summary>
    public CompanyDrawingStandard? Standard { get; init; }

    /// <summary>The renderer evidence this gate judges: extracted from the actual
    /// placed views and annotation, never re-derived from what was requested.</summary>
    public DrawingLayoutSnapshot Snapshot { get; init; } = new();

    /// <summary>Text height the package's dimensioning style applies to ordinary
    /// dimension text, in mm. Null means the style says nothing.</summary>
    public double? FollowedDimensionTextMm { get; init; }
}
