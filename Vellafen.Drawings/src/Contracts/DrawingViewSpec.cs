using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One view in a drawing. The bridge maps this to a
/// <c>IDrawingDoc.CreateDrawViewFromModelView3</c> call for base views, or to
/// the detail / section view creation calls for child views.
/// </summary>
public sealed record DrawingViewSpec
{
    /// <summary>
    /// Other views refer to this value through ParentViewId and ReferenceView, so it should be
    /// unique within a drawing; the empty default matches no parent.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// The default "front" is one of the standard view names, so a spec with no kind still resolves
    /// to a named model view through the ModelViewName fallback.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "front";

    /// <summary>Kind-local planner intent harvested from the blueprint SPEC object (for example a hole axis or bend-reference kind).</summary>
    [JsonPropertyName("creationIntent")]
    public string CreationIntent { get; init; } = string.Empty;

    /// <summary>Typed authored hint for the bridge API family when the view must follow the blueprint rather than a <see cref="Kind"/> alias.</summary>
    [JsonPropertyName("apiMethodHint")]
    public string ApiMethodHint { get; init; } = string.Empty;

    /// <summary>
    /// Optional SolidWorks model-view name. When non-empty, the bridge should call
    /// <c>IDrawingDoc.CreateDrawViewFromModelView3(modelPath, namedView, …)</c>
    /// with this name. Empty string falls back to <see cref="Kind"/> as the named
    /// view (works for the six SolidWorks system standard view names).
    /// </summary>
    [JsonPropertyName("modelViewName")]
    public string ModelViewName { get; init; } = string.Empty;

    /// <summary>
    /// For detail / section views only: the <see cref="Id"/> of the parent view
    /// the bridge must <c>Select</c> on <c>IDrawingDoc</c> before creating the
    /// child view, so that the child is derived from that parent.
    /// Empty string for the four orthographic base views.
    /// </summary>
    [JsonPropertyName("parentViewId")]
    public string ParentViewId { get; init; } = string.Empty;

    /// <summary>
    /// Fractions of the sheet in [x, y] order; the default 0.5, 0.5 puts the view at the sheet
    /// centre. Readers that index this array expect exactly two entries.
    /// </summary>
    [JsonPropertyName("normalizedCenter")]
    public double[] NormalizedCenter { get; init; } = [0.5, 0.5];

    /// <summary>
    /// Defaults to true, so a spec that omits the field is treated as mandatory rather than
    /// optional.
    /// </summary>
    [JsonPropertyName("required")]
    public bool Required { get; init; } = true;

    /// <summary>
    /// Free text kept with the spec for diagnostics; nothing in this record reads it.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Null is written to the JSON as null; this property has no WhenWritingNull condition, so the
    /// key is always present.
    /// </summary>
    [JsonPropertyName("confidence")]
    public double? Confidence { get; init; }

    /// <summary>
    /// The empty default means no hint; any positioning still comes from NormalizedCenter.
    /// </summary>
    [JsonPropertyName("positionHint")]
    public string PositionHint { get; init; } = string.Empty;

    /// <summary>
    /// When set, applied as the new view's user scale relative to the sheet's
    /// base scale.
    /// </summary>
    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    /// <summary>
    /// Scale relative to the SHEET. When a child is tied to its parent by a
    /// drawing constraint, both views must share the same scale; this value lets
    /// the bridge set the child's true scale. Not serialized.
    /// <c>Null</c> when no true-size constraint exists.
    /// </summary>
    [JsonIgnore]
    public double? ScaleToSheet { get; init; }

    /// <summary>
    /// For overlay views only: the <see cref="Id"/> of the earlier view whose
    /// pose the bridge reuses as the overlay's anchor, combined with
    /// <see cref="DisplayMode"/>.
    /// </summary>
    [JsonPropertyName("referenceView")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReferenceView { get; init; }

    /// <summary>
    /// For overlay views only: per-view display mode override, for example
    /// <c>"hidden_edges"</c>, <c>"hidden_lines_removed"</c>,
    /// <c>"hidden_edges_in_view"</c>, <c>"wireframe"</c>, or
    /// <c>"shaded_with_edges"</c>. Empty string lets the bridge fall back to the
    /// sheet's default view display mode.
    /// </summary>
    [JsonPropertyName("displayMode")]
    public string DisplayMode { get; set; } = string.Empty;

    /// <summary>
    /// Free-floating annotation notes rendered WITH this view. Annotation only —
    /// never drive geometry.
    /// </summary>
    [JsonPropertyName("calloutNotes")]
    public List<string> CalloutNotes { get; init; } = [];

    /// <summary>
    /// When <c>true</c>, the bridge stacks each callout note directly ABOVE the
    /// view's bounding box instead of below.
    /// Default <c>false</c>: notes stack below the view.
    /// </summary>
    [JsonPropertyName("calloutNotesAbove")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CalloutNotesAbove { get; init; }

    /// <summary>
    /// Authored callout typography, published ONLY when it deviates from the
    /// standard callout format. Null means the default format applies.
    /// </summary>
    [JsonPropertyName("calloutNotesFormat")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DdmTextFormat? CalloutNotesFormat { get; init; }

    /// <summary>
    /// Per-view feature callouts, rendered like <see cref="CalloutNotes"/> but
    /// attached with a leader.
    /// </summary>
    [JsonPropertyName("featureCallouts")]
    public List<PlannedViewCallout> FeatureCallouts { get; set; } = [];

    /// <summary>
    /// DDM <c>center_source</c> rule: which center anchors the view on its band —
    /// for example <c>"model"</c>, <c>"detail"</c>, or <c>"hole"</c>. This remains
    /// distinct from <see cref="Kind"/>.
    /// </summary>
    [JsonPropertyName("centerSource")]
    public string CenterSource { get; init; } = string.Empty;

    // ── Section-view members ──────
    // A section view is parameterised by the line it is cut on.

    [JsonPropertyName("sectionLineRef")]
    public string SectionLineRef { get; init; } = string.Empty;

    /// <summary>
    /// Null means the spec carries no authored cut offset; a value of zero is written to the JSON
    /// as 0 and is not treated the same as null.
    /// </summary>
    [JsonPropertyName("sectionOffset")]
    public double? SectionOffset { get; set; }

    /// <summary>
    /// Empty means no authored direction.
    /// </summary>
    [JsonPropertyName("sectionDirection")]
    public string SectionDirection { get; init; } = string.Empty;

    /// <summary>
    /// Nullable so the JSON can tell "not authored" (null) apart from an explicit horizontal cut
    /// (false).
    /// </summary>
    [JsonPropertyName("sectionVertical")]
    public bool? SectionVertical { get; set; }

    // ── Detail-view members ──────

    /// <summary>
    /// Detail views: offset of the detail circle centre from the parent view
    /// centre, as a fraction of the drawing SHEET width/height.
    /// Null = no known circle-centre intent; the bridge falls back to its
    /// default placement.
    /// </summary>
    [JsonPropertyName("detailCenterOffset")]
    public double[]? DetailCenterOffset { get; set; }

    /// <summary>
    /// Detail views: estimated callout-circle radius as a fraction of the
    /// DRAWING SHEET short edge — same unit as <see cref="DetailCenterOffset"/>.
    /// Null = no known callout intent; the bridge uses its built-in floor.
    /// </summary>
    [JsonPropertyName("detailRadius")]
    public double? DetailRadius { get; set; }

    /// <summary>
    /// Detail views: the kind of the detailed model subject — e.g. a
    /// FILLET, HOLE, or FACE host. Null = no known host.
    /// </summary>
    public string? DetailSubjectKind { get; init; }

    // ── Auxiliary-view member ────

    /// <summary>
    /// Auxiliary views only: the blueprint-authored fold angle (in degrees)
    /// between the parent and this auxiliary view.
    /// </summary>
    [JsonPropertyName("auxiliaryFoldAngleDegrees")]
    public double? AuxiliaryFoldAngleDegrees { get; init; }

    /// <summary>
    /// The configuration name of this view's host part document, used to keep
    /// identities published from different configurations apart.
    /// </summary>
    [JsonPropertyName("configName")]
    public string? ConfigName { get; init; }

    /// <summary>
    /// DDM <c>callout_bending</c> rule: authored intent to suppress bend lines
    /// on this view. Null/False leaves SolidWorks' default.
    /// </summary>
    [JsonPropertyName("hideBendLines")]
    public bool? HideBendLines { get; init; }

    /// <summary>
    /// DDM <c>bend_notes</c> rule: authored intent that flat/developed layouts
    /// get bend notes per bend. False skips all bend-note output.
    /// </summary>
    [JsonPropertyName("showBendNotes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowBendNotes { get; init; }

    /// <summary>
    /// Overall-size state of the model shown in this view, applied per view;
    /// omitted when null.
    /// </summary>
    [JsonPropertyName("statesOverallSize")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ViewOverallSize? StatesOverallSize { get; init; }

    /// <summary>
    /// DDM <c>reference_dimension</c> rule: the count of reference dimensions
    /// on the view. Omitted when null.
    /// </summary>
    [JsonPropertyName("referenceDimensions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ReferenceDimensions { get; init; }

    /// <summary>
    /// When <c>true</c> the bridge creates this view's dimensions as
    /// non-printing reference dimensions. False (default) keeps the view's
    /// dimensions fully printed.
    /// </summary>
    [JsonPropertyName("referenceOnly")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ReferenceOnly { get; init; }

    /// <summary>
    /// When <c>true</c> the bridge creates the view on an EXPLODED state of the
    /// host part/assembly. False (default) builds the view on the plain source doc.
    /// </summary>
    [JsonPropertyName("exploded")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Exploded { get; set; }

    /// <summary>
    /// FILL-THE-SHEET signal: when true, the view is meant to fill the sheet.
    /// When false (default), the view is NOT meant to fill.
    /// </summary>
    [JsonPropertyName("fillsTheSheet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FillsTheSheet { get; init; }
}
