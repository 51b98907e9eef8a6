/*
 * Validates drawing edit requests and decides which ones may run. ValidateArguments checks a
 * request in a fixed order and returns the first refusal text it meets: the request is not null,
 * the tool is known, any one-of argument group is filled, the per-tool rules in a switch on the
 * lower-cased tool name pass, and any normalized position or center lies on the sheet.
 * AuthorizeStructural, RefuseRetiredViewKind, RefuseAnchorRelease and Authorize are separate gates
 * keyed on the tool, and several of them yield to the mode user_requested. Shared private helpers
 * build the refusal text for scales, regions, table sizes, sheet sizes, projections, table types
 * and display styles. Numbers in that text are formatted with the invariant culture.
 */
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Checks a drawing edit request before any tool touches the sheet: the tool must be known,
/// its required arguments present and plausible, and a structural or sheet-format edit only
/// goes ahead when the user explicitly asked for it. Every check answers with the refusal
/// text, or null when the request may proceed.
/// </summary>
public static class DrawingEditPolicy
{
    /// <summary>
    /// Lowest accepted decimal scale. ValidateScale also uses this value as the largest allowed gap
    /// between a requested scale and the ratio it maps to, so changing it moves both the range
    /// bound and the rounding check.
    /// </summary>
    public const double MinScaleDecimal = 0.001;
    public const double MaxScaleDecimal = 1000d;
    /// <summary>
    /// Formats refusal text to at most four decimal places, so 0.33333 prints as 0.3333 and 1000
    /// prints as 1000.
    /// </summary>
    private const string ScaleFormat = "0.####";
    /// <summary>
    /// Smallest region radius that ValidateRegion accepts for detail views, crops and broken-out
    /// sections.
    /// </summary>
    public const double MinRegionRadiusMm = 0.1;
    /// <summary>
    /// Smallest depth that add_broken_out_section accepts. The depth must also be finite.
    /// </summary>
    public const double MinBreakOutDepthMm = 0.1;
    /// <summary>
    /// Formats normalized coordinates in OffSheet's message to at most three decimal places, so
    /// 1.23456 prints as 1.235.
    /// </summary>
    private const string NormalizedFormat = "0.###";

    /// <summary>
    /// Returns the first refusal text for the request, or null when it may proceed. Checks stop at
    /// the first fault, so a request with several problems reports only the earliest. A known tool
    /// with no case in the switch meets only the one-of check and the final off-sheet check.
    /// </summary>
    public static string? ValidateArguments(DrawingEditRequest request)
    {
        // A null request is answered with refusal text rather than an exception.
        if (request == null)
        {
            return "edit request is null";
        }

        // Membership is tested ignoring case, so "Move_Drawing_View" passes here. The switch below
        // lower-cases the name, which is why every case label must be written in lower case.
        if (!DrawingEditToolNames.All.Contains(request.Tool, StringComparer.OrdinalIgnoreCase))
        {
            return "unknown tool '" + request.Tool + "' — expected one of: " + string.Join(", ", DrawingEditToolNames.All);
        }

        // This runs before the per-tool checks, so a missing one-of group is reported ahead of any
        // other missing argument.
        string? missing = MissingOneOfArgument(request);
        if (missing != null)
        {
            return missing;
        }

        switch (request.Tool.ToLowerInvariant())
        {
            case "move_drawing_view":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "move_drawing_view requires viewName";
                }

                // The pattern is true both for a null array and for one with fewer than two
                // entries; extra entries are accepted. Whether the values lie on the sheet is left
                // to the final OffSheet check.
                if (request.Center is not { Length: >= 2 })
                {
                    return "move_drawing_view requires center [x, y] (normalized)";
                }

                break;

            case "set_drawing_view_scale":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "set_drawing_view_scale requires viewName";
                }

                // Scale is required for both scale tools. ValidateScale also refuses a value that
                // would round to a different stored ratio.
                string? scaleFault = ValidateScale("set_drawing_view_scale", request.Scale);
                if (scaleFault != null)
                {
                    return scaleFault;
                }

                break;
            }

            case "set_sheet_scale":
            {
                string? scaleFault = ValidateScale("set_sheet_scale", request.Scale);
                if (scaleFault != null)
                {
                    return scaleFault;
                }

                break;
            }

            case "move_drawing_note":
                if (request.Position is not { Length: >= 2 })
                {
                    return "move_drawing_note requires position [x, y] (normalized)";
                }

                break;

            case "edit_drawing_note_text":
                // The test is IsNullOrEmpty rather than IsNullOrWhiteSpace, so a newText made only
                // of spaces passes while null or empty text is refused.
                if (string.IsNullOrEmpty(request.NewText))
                {
                    return "edit_drawing_note_text requires newText";
                }

                break;

            case "move_drawing_dimension":
                if (string.IsNullOrWhiteSpace(request.DimensionId))
                {
                    return "move_drawing_dimension requires dimensionId";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "move_drawing_dimension requires position [x, y] (normalized)";
                }

                break;

            case "delete_drawing_dimension":
                if (string.IsNullOrWhiteSpace(request.DimensionId))
                {
                    return "delete_drawing_dimension requires dimensionId";
                }

                break;

            // Both the section view and its parent are required. Whether the parent really carries
            // a cut line is not checked here.
            case "recreate_section_view":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "recreate_section_view requires viewName (the section view)";
                }

                if (string.IsNullOrWhiteSpace(request.ParentViewName))
                {
                    return "recreate_section_view requires parentViewName (the view carrying the cut line)";
                }

                break;

            case "arrange_view_annotations":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "arrange_view_annotations requires viewName";
                }

                break;

            case "delete_drawing_view":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "delete_drawing_view requires viewName";
                }

                break;

            case "add_drawing_view":
            {
                if (string.IsNullOrWhiteSpace(request.ViewKind))
                {
                    return "add_drawing_view requires viewKind (" + string.Join("/", DrawingAddViewKinds.AddableKinds) + ")";
                }

                // This runs after the blank check above, so a missing kind and an unsupported kind
                // get different messages.
                if (!DrawingAddViewKinds.IsSupported(request.ViewKind))
                {
                    return "add_drawing_view: unsupported viewKind '" + request.ViewKind + "' — use one of "
                        + string.Join(", ", DrawingAddViewKinds.AddableKinds);
                }

                if (request.Center is not { Length: >= 2 })
                {
                    return "add_drawing_view requires center [x, y] (normalized)";
                }

                // Only kinds that NeedsParent marks require parentViewName. For any other kind the
                // argument is not checked here.
                if (DrawingAddViewKinds.NeedsParent(request.ViewKind) && string.IsNullOrWhiteSpace(request.ParentViewName))
                {
                    return "add_drawing_view: viewKind '" + request.ViewKind + "' requires parentViewName";
                }

                // An auxiliary view needs only the presence of foldAngleDegrees. Its value is not
                // range-checked here.
                if (DrawingAddViewKinds.Is(request.ViewKind, "auxiliary") && request.FoldAngleDegrees == null)
                {
                    return "add_drawing_view: an auxiliary view requires foldAngleDegrees — the angle of the face you are unfolding, measured in the parent view";
                }

                // This runs last, once the kind is known to be supported. It refuses orientation,
                // cutOffsetMm or label on any kind other than section.
                string? cutFault = ValidateSectionCut(request);
                if (cutFault != null)
                {
                    return cutFault;
                }

                break;
            }

            case "rename_drawing_view":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "rename_drawing_view requires viewName";
                }

                if (string.IsNullOrWhiteSpace(request.NewName))
                {
                    return "rename_drawing_view requires newName";
                }

                break;

            case "add_drawing_dimension":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_drawing_dimension requires viewName";
                }

                break;

            case "update_title_block_field":
                if (string.IsNullOrWhiteSpace(request.FieldName))
                {
                    return "update_title_block_field requires fieldName";
                }

                if (string.IsNullOrEmpty(request.NewText))
                {
                    return "update_title_block_field requires newText (the new field value)";
                }

                break;

            case "update_drawing_revision":
                if (string.IsNullOrWhiteSpace(request.Revision))
                {
                    return "update_drawing_revision requires revision";
                }

                if (string.IsNullOrWhiteSpace(request.RevisionDescription))
                {
                    return "update_drawing_revision requires revisionDescription";
                }

                break;

            case "add_drawing_note":
                if (string.IsNullOrWhiteSpace(request.Text))
                {
                    return "add_drawing_note requires text";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_drawing_note requires position [x, y] (normalized)";
                }

                break;

            case "add_hole_callout":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_hole_callout requires viewName";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_hole_callout requires position [x, y] (normalized)";
                }

                // The diameter is optional. When it is given only finiteness is checked, so NaN or
                // infinity is refused while any finite number passes.
                if (request.HoleDiameterMm is { } holeDiameter && !double.IsFinite(holeDiameter))
                {
                    return "add_hole_callout: holeDiameterMm must be a finite diameter in millimetres";
                }

                break;

            case "add_bom_table":
            {
                string? bomType = request.BomType;
                // A null or empty bomType skips this check. Any other value, including one made
                // only of spaces, must match one of BomTypes ignoring case.
                if (!string.IsNullOrEmpty(bomType)
                    && !DrawingEditToolNames.BomTypes.Contains(bomType, StringComparer.OrdinalIgnoreCase))
                {
                    return "add_bom_table bomType must be one of: " + string.Join(", ", DrawingEditToolNames.BomTypes);
                }

                // Numbering is optional. A value that Canonical cannot map is refused.
                if (request.BomNumbering != null && BomNumberingKinds.Canonical(request.BomNumbering) == null)
                {
                    return "add_bom_table: '" + request.BomNumbering + "' is not a numbering — use one of "
                        + string.Join(", ", BomNumberingKinds.All);
                }

                // Finds the first column that has no customProperty although its title maps to a
                // kind that binds a custom property. A column whose title kind does not bind one
                // needs no property, and only the first offender is named.
                BomColumnRequest? unbound = request.BomColumns?.FirstOrDefault(column =>
                    string.IsNullOrWhiteSpace(column.CustomProperty) && BomColumnKind.For(column.Title).BindsCustomProperty);

                if (unbound != null)
                {
                    return "add_bom_table: bomColumns entry '" + unbound.Title
                        + "' names no customProperty and is not a column SOLIDWORKS fills itself, so it would print empty";
                }

                break;
            }

            case "replay_document_style":
            {
                var style = request.DocumentStyle;
                if (style == null)
                {
                    return "replay_document_style requires documentStyle — the properties and text formats the standard's own drawings are set to";
                }

                // A style with no preferences and no text formats is refused because replaying it
                // would write nothing.
                if (style.Preferences.Count == 0 && style.TextFormats.Count == 0)
                {
                    return "replay_document_style: documentStyle names no property and no text format, so it would write nothing";
                }

                break;
            }

            case "list_entities":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "list_entities requires viewName";
                }

                // The entity kind is optional. When given, it must be a kind that Canonical
                // recognises.
                if (request.EntityKind != null && DrawingEntityKinds.Canonical(request.EntityKind) == null)
                {
                    return "list_entities: '" + request.EntityKind + "' is not an entity kind — use one of "
                        + string.Join(", ", DrawingEntityKinds.All);
                }

                break;

            case "add_leader_note":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_leader_note requires viewName";
                }

                if (string.IsNullOrWhiteSpace(request.Text))
                {
                    return "add_leader_note requires text";
                }

                // The offset is optional. When given, it needs at least two entries and both of
                // the first two must be finite: [5] or [5, NaN] is refused, while [5, -3] passes.
                if (request.TextOffsetMm is { } offset
                    && (offset.Length < 2 || !double.IsFinite(offset[0]) || !double.IsFinite(offset[1])))
                {
                    return "add_leader_note: textOffsetMm must be two finite numbers [dx, dy] in sheet millimetres from the attach point";
                }

                break;

            case "add_linear_dimension":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_linear_dimension requires viewName";
                }

                // Orientation has no null guard here, so the request passes only when Canonical
                // maps the value to a known orientation.
                if (DrawingDimensionOrientations.Canonical(request.Orientation) == null)
                {
                    return "add_linear_dimension requires orientation — one of " + string.Join(", ", DrawingDimensionOrientations.All);
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_linear_dimension requires position [x, y] (normalized) for the dimension text";
                }

                var entityIds = request.EntityIds;
                // A null or empty entityIds passes, and so does a list of exactly two; one or
                // three ids are refused, and the count is printed in the message.
                if (entityIds != null && entityIds.Count > 0 && entityIds.Count != 2)
                {
                    return $"add_linear_dimension: entityIds names {entityIds.Count} entit(ies) — a linear dimension "
                        + "measures between exactly 2; omit entityIds to "
                        + "dimension the ends of the edge that spans furthest in that direction instead";
                }

                // When given, the entity kind must canonicalise to edge or vertex. Any other
                // recognised kind fails the pattern, and so does an unrecognised kind that maps to
                // null.
                if (request.EntityKind != null && DrawingEntityKinds.Canonical(request.EntityKind) is not ("edge" or "vertex"))
                {
                    return $"add_linear_dimension: '{request.EntityKind}' is not an entity kind a linear dimension "
                        + $"measures between — use one of {string.Join(", ", DrawingEntityKinds.Dimensionable)}";
                }

                // The tolerance kind is optional here, unlike set_dimension_tolerance where it is
                // required. Any given value must map to a SolidWorks tolerance kind.
                if (request.ToleranceKind != null && DrawingDimensionToleranceKinds.ToSolidWorks(request.ToleranceKind) == null)
                {
                    return "add_linear_dimension: '" + request.ToleranceKind + "' is not a tolerance kind — use one of "
                        + string.Join(", ", DrawingDimensionToleranceKinds.All);
                }

                // Runs the shared precision, unit and fraction checks, which the radial and
                // diameter tools and set_document_units also use.
                string? styleFault = DisplayStyleFault(request);
                if (styleFault != null)
                {
                    return styleFault;
                }

                break;
            }

            case "add_radial_dimension":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_radial_dimension requires viewName";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_radial_dimension requires position [x, y] (normalized) for the dimension text";
                }

                string? styleFault = DisplayStyleFault(request);
                if (styleFault != null)
                {
                    return styleFault;
                }

                break;
            }

            case "add_ordinate_set":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_ordinate_set requires viewName";
                }

                // CanonicalAxis is narrower than the Canonical used for linear dimensions. Only
                // the axis orientations pass, because an ordinate set runs along one axis.
                if (DrawingDimensionOrientations.CanonicalAxis(request.Orientation) == null)
                {
                    return "add_ordinate_set requires orientation — one of " + string.Join(", ", DrawingDimensionOrientations.Axes)
                        + "; an ordinate set runs along one axis from its zero";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_ordinate_set requires position [x, y] (normalized) for the zero ordinate";
                }

                break;

            case "mark_reference":
                if (string.IsNullOrWhiteSpace(request.DimensionId))
                {
                    return "mark_reference requires dimensionId";
                }

                break;

            case "add_weld_symbol":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_weld_symbol requires viewName";
                }

                break;

            case "add_item_balloon":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_item_balloon requires viewName";
                }

                break;

            case "add_weldment_cut_list_table":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_weldment_cut_list_table requires viewName (the view of the weldment part)";
                }

                break;

            case "add_general_table":
            {
                // Rows are capped at 200 and columns at 40, and both must be positive.
                string? rowsFault = ValidateTableSize(request.TableRows, "tableRows", 200);
                if (rowsFault != null)
                {
                    return rowsFault;
                }

                string? columnsFault = ValidateTableSize(request.TableColumns, "tableColumns", 40);
                if (columnsFault != null)
                {
                    return columnsFault;
                }

                // The null-forgiving Value reads hold only because both size checks above have
                // already returned on a null or non-positive count. Moved before them, this lambda
                // could throw for a missing size. Only the first cell outside the grid is
                // reported.
                TableCellRequest? outside = request.TableCells?.FirstOrDefault(cell =>
                    !DrawingGeneralTable.Holds(request.TableRows!.Value, request.TableColumns!.Value, cell));

                if (outside != null)
                {
                    return $"add_general_table: tableCells names [{outside.Row}, {outside.Column}], which is outside the "
                        + $"{request.TableRows}x{request.TableColumns} table — row and column are zero-based";
                }

                break;
            }

            case "add_geometric_tolerance":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_geometric_tolerance requires viewName";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_geometric_tolerance requires position [x, y] (normalized)";
                }

                if (string.IsNullOrWhiteSpace(request.Symbol))
                {
                    return "add_geometric_tolerance requires symbol";
                }

                break;

            case "add_datum_tag":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_datum_tag requires viewName";
                }

                if (string.IsNullOrWhiteSpace(request.Label))
                {
                    return "add_datum_tag requires label";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_datum_tag requires position [x, y] (normalized) on the edge the datum names — a datum on the wrong face states the wrong tolerance";
                }

                break;

            case "add_surface_finish":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_surface_finish requires viewName";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_surface_finish requires position [x, y] (normalized)";
                }

                if (string.IsNullOrWhiteSpace(request.Roughness))
                {
                    return "add_surface_finish requires roughness";
                }

                break;

            case "add_center_geometry":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_center_geometry requires viewName";
                }

                break;

            case "set_dimension_tolerance":
                if (string.IsNullOrWhiteSpace(request.DimensionId))
                {
                    return "set_dimension_tolerance requires dimensionId";
                }

                // The blank check comes first so that a blank kind gets a plain "requires" message
                // rather than the unknown-kind one.
                if (string.IsNullOrWhiteSpace(request.ToleranceKind))
                {
                    return "set_dimension_tolerance requires toleranceKind";
                }

                if (DrawingDimensionToleranceKinds.ToSolidWorks(request.ToleranceKind) == null)
                {
                    return "set_dimension_tolerance: '" + request.ToleranceKind + "' is not a tolerance kind — use one of "
                        + string.Join(", ", DrawingDimensionToleranceKinds.All);
                }

                break;

            case "set_view_display_mode":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "set_view_display_mode requires viewName";
                }

                // The tangent-edge mode is optional here. A given value must map to a SolidWorks
                // mode.
                if (request.TangentEdges != null && DrawingTangentEdgeModes.ToSolidWorks(request.TangentEdges) == null)
                {
                    return "set_view_display_mode: '" + request.TangentEdges + "' is not a tangent-edge mode — use one of "
                        + string.Join(", ", DrawingTangentEdgeModes.All);
                }

                break;

            case "activate_drawing_sheet":
                if (string.IsNullOrWhiteSpace(request.SheetName))
                {
                    return "activate_drawing_sheet requires sheetName";
                }

                break;

            case "rename_drawing_sheet":
                if (string.IsNullOrWhiteSpace(request.NewName))
                {
                    return "rename_drawing_sheet requires newName";
                }

                break;

            case "flip_section_direction":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "flip_section_direction requires viewName (the section view)";
                }

                break;

            case "move_drawing_table":
            {
                string? tableFault = UnknownTableType(request.TableType, "move_drawing_table");
                if (tableFault != null)
                {
                    return tableFault;
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "move_drawing_table requires position [x, y] (normalized bottom-left corner of the table)";
                }

                break;
            }

            case "delete_drawing_table":
            {
                string? tableFault = UnknownTableType(request.TableType, "delete_drawing_table");
                if (tableFault != null)
                {
                    return tableFault;
                }

                break;
            }

            case "export_drawing":
                if (string.IsNullOrWhiteSpace(request.Format))
                {
                    return "export_drawing requires format";
                }

                // A non-blank format must still canonicalise to one of the listed export formats.
                if (DrawingExportFormats.Canonical(request.Format) == null)
                {
                    return "export_drawing: '" + request.Format + "' is not an export format — use one of "
                        + string.Join(", ", DrawingExportFormats.All);
                }

                break;

            case "set_dimension_precision":
                if (string.IsNullOrWhiteSpace(request.DimensionId))
                {
                    return "set_dimension_precision requires dimensionId";
                }

                // A null precision gets its own message ahead of the 0 to 8 range check.
                if (request.Precision == null)
                {
                    return "set_dimension_precision requires precision";
                }

                if (!DrawingDimensionPrecision.IsValid(request.Precision))
                {
                    return "set_dimension_precision: precision must be between 0 and 8 decimal places";
                }

                break;

            case "set_dimension_text":
            {
                if (string.IsNullOrWhiteSpace(request.DimensionId))
                {
                    return "set_dimension_text requires dimensionId";
                }

                // Each clear entry is trimmed before comparison, so " Prefix " matches ignoring
                // case. The first unrecognised entry is echoed untrimmed in the message.
                string? unknownPart = request.Clear?.FirstOrDefault(part =>
                    !DrawingDimensionTextParts.All.Contains(part.Trim(), StringComparer.OrdinalIgnoreCase));

                if (unknownPart != null)
                {
                    return "set_dimension_text: '" + unknownPart + "' is not a text part to clear — use "
                        + string.Join(", ", DrawingDimensionTextParts.All);
                }

                // This runs after every clear entry is known to be valid, so a conflict is only
                // reported for recognised parts.
                string? conflicting = ClearedAndSupplied(request);
                if (conflicting != null)
                {
                    return "set_dimension_text: '" + conflicting + "' is both given a value and listed in clear — send one or the other";
                }

                break;
            }

            case "add_detail_view":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_detail_view requires viewName — the view the detail is taken from";
                }

                if (request.Center is not { Length: >= 2 })
                {
                    return "add_detail_view requires center [x, y] (normalized) — where the detail view sits on the sheet";
                }

                // The radius is required, and an optional regionCenterMm must be well formed.
                // crop_view and add_broken_out_section use the same helper.
                string? regionFault = ValidateRegion("add_detail_view", request);
                if (regionFault != null)
                {
                    return regionFault;
                }

                // Scale is optional for a detail view. Only a supplied value is checked, with the
                // same range and ratio rules as the scale tools.
                if (request.Scale != null)
                {
                    string? scaleFault = ValidateScale("add_detail_view", request.Scale);
                    if (scaleFault != null)
                    {
                        return scaleFault;
                    }
                }

                break;
            }

            case "crop_view":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "crop_view requires viewName";
                }

                string? regionFault = ValidateRegion("crop_view", request);
                if (regionFault != null)
                {
                    return regionFault;
                }

                break;
            }

            case "add_broken_out_section":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_broken_out_section requires viewName";
                }

                string? regionFault = ValidateRegion("add_broken_out_section", request);
                if (regionFault != null)
                {
                    return regionFault;
                }

                // The IsFinite test is needed because NaN compares false against the minimum and
                // would otherwise pass. Null, NaN, infinity and anything below 0.1 mm are refused.
                if (request.DepthMm is not { } depth || !double.IsFinite(depth) || depth < MinBreakOutDepthMm)
                {
                    return "add_broken_out_section requires depthMm of at least " + Format(MinBreakOutDepthMm)
                        + " mm — how deep into the model the break-out cuts";
                }

                break;
            }

            case "align_view":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "align_view requires viewName";
                }

                // The canonical name, not the raw input, is passed to NeedsTargetView and shown in
                // the message.
                string? alignment = DrawingViewAlignments.Canonical(request.Alignment);
                if (alignment == null)
                {
                    return "align_view: '" + request.Alignment + "' is not an alignment — use one of "
                        + string.Join(", ", DrawingViewAlignments.All);
                }

                if (DrawingViewAlignments.NeedsTargetView(alignment) && string.IsNullOrWhiteSpace(request.TargetViewName))
                {
                    return "align_view: alignment " + alignment + " requires targetViewName — the view this one lines up with";
                }

                // Self-alignment is compared on the raw names ignoring case, so "Front" against
                // "front" is refused. Names that differ only by surrounding spaces are not caught
                // here.
                if (DrawingViewAlignments.NeedsTargetView(alignment)
                    && string.Equals(request.TargetViewName, request.ViewName, StringComparison.OrdinalIgnoreCase))
                {
                    return "align_view: '" + request.ViewName + "' cannot be aligned to itself";
                }

                break;
            }

            case "rotate_view":
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "rotate_view requires viewName";
                }

                // Only presence and finiteness are checked, so any finite angle passes, whether
                // negative or above 360.
                if (request.AngleDegrees is not { } angle || !double.IsFinite(angle))
                {
                    return "rotate_view requires angleDegrees — the view's absolute sheet-plane angle";
                }

                break;

            case "new_drawing":
            {
                // A sheet size is required for a new drawing and must be a known paper size.
                string? sizeFault = UnknownSheetSize(request.SheetSize, "new_drawing");
                if (sizeFault != null)
                {
                    return sizeFault;
                }

                break;
            }

            case "attach_sheet_format":
            {
                string? sizeFault = UnknownSheetSize(request.SheetSize, "attach_sheet_format");
                if (sizeFault != null)
                {
                    return sizeFault;
                }

                // Scale and projection are optional for attach_sheet_format and are checked only
                // when supplied; the sheet size is required.
                if (request.Scale != null)
                {
                    string? scaleFault = ValidateScale("attach_sheet_format", request.Scale);
                    if (scaleFault != null)
                    {
                        return scaleFault;
                    }
                }

                if (request.Projection != null)
                {
                    // A non-null but blank projection reaches UnknownProjection's whitespace test
                    // and is reported as missing.
                    string? projectionFault = UnknownProjection(request.Projection, "attach_sheet_format");
                    if (projectionFault != null)
                    {
                        return projectionFault;
                    }
                }

                break;
            }

            case "set_projection":
            {
                string? projectionFault = UnknownProjection(request.Projection, "set_projection");
                if (projectionFault != null)
                {
                    return projectionFault;
                }

                break;
            }

            case "add_diameter_dimension":
            {
                if (string.IsNullOrWhiteSpace(request.ViewName))
                {
                    return "add_diameter_dimension requires viewName";
                }

                if (request.Position is not { Length: >= 2 })
                {
                    return "add_diameter_dimension requires position [x, y] (normalized) for the dimension text";
                }

                string? styleFault = DisplayStyleFault(request);
                if (styleFault != null)
                {
                    return styleFault;
                }

                break;
            }

            case "add_flat_pattern_view":
                if (request.Center is not { Length: >= 2 })
                {
                    return "add_flat_pattern_view requires center [x, y] (normalized)";
                }

                break;

            case "set_document_units":
            {
                // The unit is required here, and DisplayStyleFault then checks that it is a known
                // linear unit.
                if (string.IsNullOrWhiteSpace(request.DimensionUnit))
                {
                    return "set_document_units requires dimensionUnit — the unit every dimension is stated in";
                }

                string? styleFault = DisplayStyleFault(request);
                if (styleFault != null)
                {
                    return styleFault;
                }

                // The drafting standard is optional. A given value must match one of FamilyNames
                // ignoring case.
                if (request.DraftingStandard != null
                    && !FamilyNames.All.Contains(request.DraftingStandard, StringComparer.OrdinalIgnoreCase))
                {
                    return $"set_document_units: '{request.DraftingStandard}' is not a drafting standard — use one "
                        + $"of {string.Join(", ", FamilyNames.All)}";
                }

                break;
            }

            case "fill_sheet_format_company":
            {
                if (string.IsNullOrWhiteSpace(request.CompanyName))
                {
                    return "fill_sheet_format_company requires companyName — the company the sheet belongs to";
                }

                // A name that is still an unfilled placeholder is refused, and the placeholder is
                // echoed back in the message.
                string? placeholder = SheetFormatPlaceholders.UnfilledPlaceholderIn(request.CompanyName);
                if (placeholder != null)
                {
                    return "fill_sheet_format_company: '" + placeholder
                        + "' is the placeholder itself, not a company — writing it back would leave the sheet reading exactly as it does now";
                }

                // Length is measured after trimming, so surrounding spaces do not count toward the
                // 60-character cap. A 61-character name is refused, and the message reports 61.
                if (request.CompanyName.Trim().Length > 60)
                {
                    return $"fill_sheet_format_company: a company name is at most 60 characters, and this one is {request.CompanyName.Trim().Length} — the PROPRIETARY block is a fixed cell";
                }

                break;
            }
        }

        // Applies to every tool that passed its case, including tools that do not require a
        // position or center: any supplied pair must lie on the sheet. Position is checked first,
        // so when both are off the sheet only the position fault is reported.
        return OffSheet(request.Tool, "position", request.Position) ?? OffSheet(request.Tool, "center", request.Center);
    }

    /// <summary>
    /// Returns null for a missing or short array, because requiring the argument is left to the
    /// per-tool checks. Otherwise both coordinates must lie in the closed range 0 to 1. For
    /// example, [1.2, 0.5] yields "tool: position [1.2, 0.5] is off the sheet".
    /// </summary>
    private static string? OffSheet(string tool, string argument, double[]? normalized)
    {
        if (normalized == null || normalized.Length < 2)
        {
            return null;
        }

        if (OnTheSheet(normalized[0]) && OnTheSheet(normalized[1]))
        {
            return null;
        }

        return $"{tool}: {argument} [{normalized[0].ToString(NormalizedFormat, CultureInfo.InvariantCulture)}, "
            + $"{normalized[1].ToString(NormalizedFormat, CultureInfo.InvariantCulture)}] is off the sheet — "
            + "both coordinates are fractions of the sheet and must be between 0 and 1";
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1 are on the sheet. NaN fails both comparisons and
    /// therefore counts as off the sheet.
    /// </summary>
    private static bool OnTheSheet(double normalized)
        => normalized >= 0d && normalized <= 1d;

    /// <summary>
    /// Each check applies only when its argument is supplied. The first fault wins, and its message
    /// is prefixed with the calling tool's name.
    /// </summary>
    private static string? DisplayStyleFault(DrawingEditRequest request)
    {
        if (request.Precision != null && !DrawingDimensionPrecision.IsValid(request.Precision))
        {
            return $"{request.Tool}: precision must be between 0 and 8 decimal places";
        }

        // An unrecognised unit maps to the default value of Canonical's return type, and that
        // value is taken to mean unknown.
        if (request.DimensionUnit != null && LinearUnitVocabulary.Canonical(request.DimensionUnit) == default)
        {
            return request.Tool + ": '" + request.DimensionUnit + "' is not a linear unit — use one of "
                + string.Join(", ", LinearUnitVocabulary.DeclarableTokens);
        }

        // The refusal text describes the accepted set as powers of two from 2 to 128. The test
        // itself is in DrawingDimensionFractions.
        if (request.FractionDenominator is { } denominator
            && !DrawingDimensionFractions.IsPowerOfTwoDenominator(denominator))
        {
            return $"{request.Tool}: fractionDenominator {denominator} is not a power of two between 2 and 128 — "
                + "SolidWorks rounds a fractional dimension to 1/2, 1/4, 1/8 … 1/128";
        }

        return null;
    }

    /// <summary>
    /// Refuses an add_drawing_view request whose view kind ToolThatReplaced maps to another tool,
    /// and names that tool. Every other tool, and every kind with no replacement, yields null.
    /// </summary>
    public static string? RefuseRetiredViewKind(DrawingEditRequest request)
    {
        if (!string.Equals(request.Tool, "add_drawing_view", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? replacement = DrawingAddViewKinds.ToolThatReplaced(request.ViewKind);
        if (replacement == null)
        {
            return null;
        }

        return $"refused: add_drawing_view no longer adds a '{request.ViewKind.Trim()}' view — {replacement} does, and it "
            + "anchors the region on an entityId from list_entities (or regionCenterMm from the view's centre) with regionRadiusMm as its radius, then re-reads the created view";
    }

    /// <summary>
    /// Two gates in order. First, geometric tolerancing tools are refused while that feature is
    /// disabled, whatever the mode. Then any tool in the Structural list is refused unless the mode
    /// is user_requested, compared ignoring case. Every other tool passes.
    /// </summary>
    public static string? AuthorizeStructural(DrawingEditRequest request)
    {
        if (GeometricTolerancePolicy.IsGeometricToleranceTool(request.Tool) && !GeometricTolerancePolicy.IsEnabled())
        {
            return "geometric tolerancing is off in this build — VELLAFEN does not place datum feature symbols, feature control frames or datum targets; state the control in a note or add it in SolidWorks";
        }

        if (!DrawingEditToolNames.Structural.Contains(request.Tool, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!string.Equals(request.Mode, "user_requested", StringComparison.OrdinalIgnoreCase))
        {
            return "refused: " + request.Tool
                + " restructures the drawing — only allowed when the user explicitly asked (user_requested mode); report the issue for user review instead";
        }

        return null;
    }

    /// <summary>
    /// The label is spliced into the refusal text, so the caller names what the anchor holds. Any
    /// mode other than user_requested, including null, is refused.
    /// </summary>
    public static string? RefuseAnchorRelease(DrawingEditRequest request, string label)
    {
        if (!string.Equals(request.Mode, "user_requested", StringComparison.OrdinalIgnoreCase))
        {
            return "refused: " + label + " is held by the sheet format's table anchor, and only the user may release it";
        }

        return null;
    }

    /// <summary>
    /// Gates the three note tools by what the caller knows about the target note. isSheetFormatNote
    /// has three states: false means the note is not sheet-format. Null means its ownership is
    /// unknown, and it is refused just like true.
    /// </summary>
    public static string? Authorize(
        DrawingEditRequest request,
        bool? isSheetFormatNote,
        bool isBalloon = false,
        bool isBendNote = false)
    {
        // A null tool becomes an empty string and falls out at the next check. Tools other than
        // these three are not governed here.
        string tool = (request.Tool ?? "").ToLowerInvariant();

        if (tool is not ("move_drawing_note" or "edit_drawing_note_text" or "delete_drawing_annotation"))
        {
            return null;
        }

        bool userRequested = string.Equals(request.Mode, "user_requested", StringComparison.OrdinalIgnoreCase);

        // Checked first, so a note flagged both as a bend note and as a balloon is refused in auto
        // mode even for a move.
        if (isBendNote && !userRequested)
        {
            return "refused: the target note is a SolidWorks bend note — it stays on the bend line SolidWorks put it on, so auto-refine never moves, re-texts or deletes it; report it for user review instead";
        }

        // In auto mode, edit_drawing_note_text on a balloon is refused here, while
        // move_drawing_note on the same balloon passes this check and returns null below.
        if (isBalloon && !userRequested && tool != "move_drawing_note")
        {
            return "refused: the target note is a BOM balloon — its number belongs to the BOM; auto-refine may only MOVE balloons, never delete or re-text them";
        }

        // Balloons return before the sheet-format test, so a balloon's ownership flag is never
        // consulted.
        if (isBalloon)
        {
            return null;
        }

        // Only an explicit false lets an auto-mode edit through. Null falls into the refusal
        // below, which words it differently.
        if (isSheetFormatNote == false)
        {
            return null;
        }

        if (!userRequested)
        {
            string ownership = isSheetFormatNote == null
                ? "of unknown ownership (treated as sheet-format)"
                : "owned by the sheet format";

            return "refused: the target note is " + ownership
                + " — sheet-format notes are read-only in auto-refine; report it for user review instead";
        }

        return null;
    }

    private static string? ValidateScale(string tool, double? scale)
    {
        // The pattern refuses null, zero, negatives and NaN, since NaN is not greater than zero.
        // Positive infinity passes it but then fails the upper bound.
        if (scale is not > 0d)
        {
            return tool + " requires a positive decimal scale";
        }

        double value = scale.Value;
        if (value < MinScaleDecimal || value > MaxScaleDecimal)
        {
            return $"{tool}: scale {Format(value)} is outside the plausible range {Format(MinScaleDecimal)} to {Format(MaxScaleDecimal)}";
        }

        (int numerator, int denominator) = SheetGeometry.ToRatio(value);
        double stored = (double) numerator / denominator;

        // MinScaleDecimal is also the tolerance, so a stored ratio within 0.001 of the request
        // counts as the same scale. For example, if ToRatio returned 1:3 for 0.3, the stored value
        // is about 0.3333. The gap of about 0.0333 exceeds 0.001, so the refusal suggests 0.3333.
        if (Math.Abs(stored - value) > MinScaleDecimal)
        {
            return $"{tool}: scale {Format(value)} is not a ratio SolidWorks stores — it would become {numerator}:{denominator} ({Format(stored)}); re-issue with {Format(stored)} to get {numerator}:{denominator}";
        }

        return null;
    }

    private static string Format(double value)
        => value.ToString(ScaleFormat, CultureInfo.InvariantCulture);

    private static string? ValidateRegion(string tool, DrawingEditRequest request)
    {
        // NaN compares false against the minimum, so IsFinite is what stops NaN and infinity. Null
        // and radii below 0.1 mm are refused as well.
        if (request.RegionRadiusMm is not { } radius || !double.IsFinite(radius) || radius < MinRegionRadiusMm)
        {
            return tool + " requires regionRadiusMm of at least " + Format(MinRegionRadiusMm)
                + " mm — the radius of the circle that bounds the region, in millimetres on the model";
        }

        // The center is optional. When given, it needs at least two entries and the first two must
        // be finite. It is an offset in millimetres rather than a normalized sheet position, so
        // OffSheet does not apply to it.
        if (request.RegionCenterMm is { } center
            && (center.Length < 2 || !double.IsFinite(center[0]) || !double.IsFinite(center[1])))
        {
            return tool + ": regionCenterMm must be two finite numbers [dx, dy] in millimetres from the view's centre";
        }

        return null;
    }

    private static string? ValidateTableSize(int? given, string argument, int max)
    {
        // The pattern refuses null, zero and negatives before the upper bound is tested. With max
        // 40, 41 columns are refused and 40 pass. The message names add_general_table, which is
        // this helper's only caller.
        if (given is not > 0)
        {
            return "add_general_table requires " + argument + " (a positive count)";
        }

        if (given > max)
        {
            return $"add_general_table: {argument} {given} is beyond the {max} a general table is built with here — "
                + "a table that large would hang the SOLIDWORKS session rather than print";
        }

        return null;
    }

    /// <summary>
    /// Passes DrawingEditToolArguments.MissingOneOf a presence test for each argument name. That
    /// class picks which groups apply to the tool. noteId, noteTextPrefix and entityId need
    /// non-blank text. The text parts, display fields, region center and weld fields need only be
    /// non-null, so an empty string counts. clear needs at least one entry, and any name not listed
    /// counts as absent.
    /// </summary>
    private static string? MissingOneOfArgument(DrawingEditRequest request)
        => DrawingEditToolArguments.MissingOneOf(request.Tool.ToLowerInvariant(), argument => argument switch
        {
            "noteId" => !string.IsNullOrWhiteSpace(request.NoteId),
            "noteTextPrefix" => !string.IsNullOrWhiteSpace(request.NoteTextPrefix),
            "prefix" => request.Prefix != null,
            "suffix" => request.Suffix != null,
            "calloutAbove" => request.CalloutAbove != null,
            "calloutBelow" => request.CalloutBelow != null,
            "displayMode" => request.DisplayMode != null,
            "tangentEdges" => request.TangentEdges != null,
            "clear" => request.Clear is { Count: > 0 },
            "entityId" => !string.IsNullOrWhiteSpace(request.EntityId),
            "regionCenterMm" => request.RegionCenterMm != null,
            "weldSymbol" => request.WeldSymbol != null,
            "weldSizeAbove" => request.WeldSizeAbove != null,
            "weldTextAbove" => request.WeldTextAbove != null,
            "weldSizeBelow" => request.WeldSizeBelow != null,
            "weldTextBelow" => request.WeldTextBelow != null,
            _ => false
        });

    /// <summary>
    /// Returns the first of prefix, suffix, calloutAbove and calloutBelow, in that order, that both
    /// carries a value and is named in clear; an empty string counts as a value. For example,
    /// Prefix "R" with clear ["prefix"] returns "prefix", while a null Prefix with the same clear
    /// returns null.
    /// </summary>
    private static string? ClearedAndSupplied(DrawingEditRequest request)
    {
        var clear = request.Clear;
        if (clear == null || clear.Count <= 0)
        {
            return null;
        }

        (string Part, string? Value)[] supplied =
        [
            ("prefix", request.Prefix),
            ("suffix", request.Suffix),
            ("calloutAbove", request.CalloutAbove),
            ("calloutBelow", request.CalloutBelow)
        ];

        return supplied
            .Where(pair => pair.Value != null && clear.Any(part => DrawingDimensionTextParts.Is(part, pair.Part)))
            .Select(pair => pair.Part)
            .FirstOrDefault();
    }

    /// <summary>
    /// A blank size is reported as missing before the paper-size lookup. new_drawing and
    /// attach_sheet_format share this helper.
    /// </summary>
    private static string? UnknownSheetSize(string? sheetSize, string tool)
    {
        if (string.IsNullOrWhiteSpace(sheetSize))
        {
            return tool + " requires sheetSize";
        }

        if (!SheetGeometry.IsKnownToken(sheetSize))
        {
            return $"{tool}: '{sheetSize}' is not a paper size — use one of {string.Join(", ", SheetGeometry.SizeClasses)}";
        }

        return null;
    }

    private static string? UnknownProjection(string? projection, string tool)
    {
        // Follows the same two steps as UnknownSheetSize: a blank value is reported as missing,
        // and any other value must be a known projection.
        if (string.IsNullOrWhiteSpace(projection))
        {
            return tool + " requires projection";
        }

        if (!DrawingProjections.IsKnown(projection))
        {
            return tool + ": '" + projection + "' is not a projection angle — use one of "
                + string.Join(", ", DrawingProjections.All);
        }

        return null;
    }

    /// <summary>
    /// Orientation, cutOffsetMm and label are each refused for any view kind other than section,
    /// and all three are optional for a section. A section orientation must be an axis, and a cut
    /// offset must be finite; for example, cutOffsetMm 10 on a non-section kind is refused.
    /// </summary>
    private static string? ValidateSectionCut(DrawingEditRequest request)
    {
        bool section = DrawingAddViewKinds.Is(request.ViewKind, "section");

        if (request.Orientation != null)
        {
            if (!section)
            {
                return "add_drawing_view: orientation states which way a SECTION cut runs — omit it for viewKind '"
                    + request.ViewKind + "'";
            }

            if (DrawingDimensionOrientations.CanonicalAxis(request.Orientation) == null)
            {
                return "add_drawing_view: a section cut runs one of " + string.Join(", ", DrawingDimensionOrientations.Axes);
            }
        }

        if (request.CutOffsetMm is { } cutOffset)
        {
            if (!section)
            {
                return "add_drawing_view: cutOffsetMm places a SECTION cut — omit it for viewKind '"
                    + request.ViewKind + "'";
            }

            if (!double.IsFinite(cutOffset))
            {
                return "add_drawing_view: cutOffsetMm must be a finite distance in millimetres from the parent's centre";
            }
        }

        if (request.Label != null && !section)
        {
            return "add_drawing_view: label names a SECTION cut — omit it for viewKind '" + request.ViewKind + "'";
        }

        return null;
    }

    /// <summary>
    /// A blank type is reported as missing. Otherwise the type must be one that DrawingTableKinds
    /// can address, and the move and delete table tools share this check.
    /// </summary>
    private static string? UnknownTableType(string? tableType, string tool)
    {
        if (string.IsNullOrWhiteSpace(tableType))
        {
            return tool + " requires tableType";
        }

        if (!DrawingTableKinds.IsAddressable(tableType))
        {
            return $"{tool}: '{tableType}' is not a table type — use one of {string.Join(", ", DrawingTableKinds.Addressable)}";
        }

        return null;
    }
}
