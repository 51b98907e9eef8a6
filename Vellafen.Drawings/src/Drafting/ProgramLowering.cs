using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Planning;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Lowers a <see cref="DrawingProgram"/> to the ordered tool calls that realise it, every call
/// carrying the intent that caused it.
///
/// Nothing here touches SOLIDWORKS. Each produced op carries the expectations its result is
/// checked against.
///
/// An assembly gets a bill of materials, because the views are only half the drawing, and its
/// balloons follow from the rows.
/// </summary>
public static class ProgramLowering
{
    /// <summary>
    /// Lowers <paramref name="input"/> to its ordered tool calls.
    /// </summary>
    public static IReadOnlyList<ProgramOp> Lower(ProgramLoweringInput? input)
    {
        ArgumentNullException.ThrowIfNull(input);

        DrawingProgram program = input.Program;
        ModelContextSummary model = input.Model;

        // A missing sheet size takes the standard's default, and a non-positive scale becomes 1:1.
        string sheetSize = string.IsNullOrEmpty(program.SheetSize)
            ? SheetGeometry.DefaultSizeTokenFor(input.DraftingStandard)
            : program.SheetSize;
        double scale = program.Scale > 0 ? program.Scale : 1.0;

        // One projection for the whole drawing.
        string projection = ProgramViewLayout.ProjectionOf(program);

        // An empty array is passed as the existing views, so the specs are built from the program
        // alone.
        List<DrawingViewSpec> program_view = ProgramViewLayout.Specs(program, model,
            Array.Empty<DrawingViewSpec>());

        // The placements are produced once, against the standard, and carried through every op.
        ProgramSheetLayout layout = ProgramViewLayout.Place(
            program, model, program_view, sheetSize, scale, projection, input.DraftingStandard, Array.Empty<KeepOutZone>());
        Sheet sheet = Sheet.Of(layout.SheetSize);
        OpLog log = new();

        // The order matters. The sheet and format come first, base views next, then the re-stated
        // scale, and derived views only after their parents. Annotations follow the views they
        // attach to, and the title block comes last because it depends on the format op.
        ProgramOp format = LowerSheet(log, input, layout, projection);
        LoweredViews views = LowerViews(log, layout, sheet, Supplied.Text(input.ModelPath));
        // Re-stated after base views are created, because creating views can move the sheet scale.
        SheetScale(log, layout, phase: "layout");
        LowerDerivedViews(log, layout, sheet, views);
        LowerDimensions(log, program, model, layout, sheet, views);
        LowerNotes(log, program, sheet);
        LowerAttachedAnnotations(log, program, views);
        LowerWeldSymbols(log, program, views);
        ArrangeLabelledViews(log, program, views);
        LowerRevisionTable(log, program, layout);
        LowerTables(log, program, model, layout, views);
        LowerTitleBlock(log, program, model, layout, input.Today, format);

        return log.Ops;
    }

    /// <summary>The program's general notes, each placed where the reference drew it or on the note block.</summary>
    private static void LowerNotes(OpLog ops, DrawingProgram program, Sheet sheet)
    {
        // Saved note positions are replayed only from an exact reference.
        ReferenceReplay? replay = program.Replay is { Exact: true } kept ? kept : null;

        (double X, double Y) cursor = NotesStart(program.NotesAnchor, sheet);
        // Notes run downward unless the anchor explicitly says it is not from the top. A null
        // anchor also runs downward, matching the mid-height start from NotesStart.
        int direction = program.NotesAnchor is not { FromTheTop: false } ? -1 : 1;
        int written = 0;

        foreach (string? note in program.Notes)
        {
            string? wording = Supplied.Text(note);
            if (wording is null)
            {
                continue;
            }

            // A note takes its saved position only from a replayed note with the same trimmed
            // text, compared case-insensitively, that has at least two coordinates. Duplicate note
            // texts all match the first saved one.
            ReplayNote? what = replay?.Notes.FirstOrDefault(saved =>
                string.Equals(saved.Text.Trim(), wording.Trim(), StringComparison.OrdinalIgnoreCase)
                && saved.PositionMm is { Length: >= 2 });

            // Each cursor-placed note sits one spacing further along. For example, the third such
            // note sits 0.016 m from the start, below it when running downward.
            double[] position = what?.PositionMm is { Length: >= 2 } saidWhere
                ? ReplayNormalized(saidWhere, replay!, sheet)
                : sheet.NormalizedOfMetres(cursor.X, cursor.Y + (direction * written * NoteSpacingMetres));

            // Only notes placed at the cursor advance it, so a replayed note leaves no gap in the
            // stacked block.
            if (what is not { PositionMm: { Length: >= 2 } })
            {
                written++;
            }

            ops.Add(
                "annotations",
                "add_drawing_note",
                Args(
                    ("text", wording),
                    ("position", Point(position))),
                new ProgramStep
                {
                    Source = what is null ? "archetype_procedure" : "rule",
                    Rationale = what is null
                        ? "the drafting program's general notes carry \"" + wording + "\""
                        : "the reference drawing carries \"" + wording + "\" here",
                },
                expects: new[] { OpExpectation.NoteReading(wording) },
                optional: false);
        }
    }

    /// <summary>
    /// The model's own annotations, carried onto their views.
    ///
    /// Each intent names its own view, and a view this drawing did not get is skipped, so a note
    /// the sheet cannot carry does not invent a view to carry it. Part-specific wordings are left
    /// out; only whole-model wordings are carried.
    /// </summary>
    private static void LowerAttachedAnnotations(
        OpLog ops,
        DrawingProgram program,
        LoweredViews views)
    {
        foreach (AttachedAnnotationIntent intent in program.Annotations)
        {
            if (intent.PartSpecific)
            {
                continue;
            }

            string? text = Supplied.Text(intent.Text);
            if (text is null)
            {
                continue;
            }

            LoweredView? view = views.Find(intent.View);
            if (view is null)
            {
                continue;
            }

            ops.Add(
                "annotations",
                "add_leader_note",
                Args(
                    ("viewName", view.Handle),
                    ("text", text),
                    ("component", Supplied.Text(intent.Component)),
                    (
                        "textOffsetMm",
                        intent.TextOffsetMm is { Length: >= 2 }
                            ? Millimetres(intent.TextOffsetMm)
                            : null)),
                intent.Step,
                dependsOn: new[] { view.OpId },
                expects: new[]
                {
                    OpExpectation.NoteReading(text),
                    OpExpectation.LeaderAttachedTo(Supplied.Text(intent.Component)),
                },
                optional: true);
        }
    }

    /// <summary>
    /// The program's weld symbols, each on the view it names. A symbol whose template carries
    /// nothing, or whose view this drawing did not get, is skipped.
    /// </summary>
    private static void LowerWeldSymbols(
        OpLog ops,
        DrawingProgram program,
        LoweredViews views)
    {
        foreach (WeldSymbolIntent intent in program.WeldSymbols)
        {
            if (!intent.Template.Carries)
            {
                continue;
            }

            LoweredView? view = views.Find(intent.View);
            if (view is null)
            {
                continue;
            }

            ops.Add(
                    "annotations",
                    "add_weld_symbol",
                    Args(
                        ("viewName", view.Handle),
                        ("weldSymbol", Supplied.Text(intent.Template.Symbol)),
                        ("weldTextAbove", Supplied.Text(intent.Template.TextAbove)),
                        ("weldTextBelow", Supplied.Text(intent.Template.TextBelow)),
                        (
                            "weldSymmetric",
                            intent.Template.Symmetric is true
                                ? JsonValue.Create(true)
                                : null),
                        (
                            "weldFieldWeld",
                            intent.Template.FieldWeld is true
                                ? JsonValue.Create(true)
                                : null),
                        ("component", Supplied.Text(intent.Component))),
                    intent.Step,
                    dependsOn: new[] { view.OpId },
                    expects: new[] { OpExpectation.AtLeastOneAnnotation() },
                    optional: true);
        }
    }

    /// <summary>
    /// Projects a position that was read from the reference to this sheet — against the
    /// reference's own sheet size, falling back to this one where the reference said none.
    /// </summary>
    private static double[] ReplayNormalized(
        double[] positionMm,
        ReferenceReplay replay,
        Sheet sheet)
    {
        // Reference sizes of zero or less fall back to this sheet's own size, which keeps the
        // division away from zero.
        double width = replay.SheetWidthMm is { } w && w > 0 ? w : sheet.WidthMm;
        double height = replay.SheetHeightMm is { } h && h > 0 ? h : sheet.HeightMm;
        // The position is scaled by proportion. For example, 210 mm across a 420 mm reference
        // lands at half this sheet's width.
        return sheet.NormalizedOfMetres(
            positionMm[0] / width * sheet.WidthM,
            positionMm[1] / height * sheet.HeightM);
    }

    /// <summary>
    /// Where the notes start: the program's own corner and inset where it carries one, otherwise
    /// near the left edge at half the sheet's height.
    /// </summary>
    private static (double X, double Y) NotesStart(SheetCornerHabit? anchor, Sheet sheet)
    {
        if (anchor?.OffsetMm is not { Length: >= 2 } offset)
        {
            return (NoteInset * sheet.WidthM, 0.5 * sheet.HeightM);
        }

        double inset = UnitConvert.MmToMeters(offset[0]);
        double drop = UnitConvert.MmToMeters(offset[1]);
        // The inset is measured from the named corner: from the right edge when not from the left,
        // and from the top edge when from the top. Both offsets are in millimetres.
        return (
            anchor.FromTheLeft ? inset : sheet.WidthM - inset,
            anchor.FromTheTop ? sheet.HeightM - drop : drop);
    }

    /// <summary>
    /// The revision table, where the references carry one.
    /// </summary>
    private static void LowerRevisionTable(OpLog ops, DrawingProgram program, ProgramSheetLayout layout)
    {
        TableHabit? habit = program.TableHabit;
        if (habit is null || !habit.Carries(RevisionBlock))
        {
            return;
        }

        SheetCornerHabit? anchor = habit.AnchorOf(RevisionBlock);

        ops.Add(
            "tables",
            "add_revision_table",
            Args(
                ("tableAnchorCorner", anchor?.Corner),
                ("position", SheetCorner(anchor, layout.SheetSize) is { } cornered ? Point(cornered) : null)),
            new ProgramStep
            {
                Source = "rule",
                RuleId = habit.RuleId,
                Rationale =
                    "the references carry a revision table, and the rows of one are this "
                    + "drawing's own history rather than the standard's",
            },
            expects: new[] { OpExpectation.AtLeastOneAnnotation() },
            optional: true);
    }

    /// <summary>
    /// Where to put a table: the program's own corner over this sheet's format. Null where it says
    /// none, which means only that the tool keeps the place it was given.
    /// </summary>
    private static double[]? BomCorner(BomHabit? habit, string sheetSize)
    {
        // Needs a non-empty corner name. The offset is checked afterwards in SheetCorner, and a
        // missing offset also yields null.
        return habit?.AnchorCorner is not { Length: > 0 } corner
            ? null
            : SheetCorner(new SheetCornerHabit { Corner = corner, OffsetMm = habit.AnchorOffsetMm }, sheetSize);
    }

    /// <summary>
    /// A written inset from a sheet corner over this sheet's size, framed as the typed tool
    /// takes it.
    /// </summary>
    private static double[]? SheetCorner(SheetCornerHabit? anchor, string sheetSize)
    {
        if (anchor?.OffsetMm is not { Length: >= 2 } offset)
        {
            return null;
        }

        (double Width, double Height) = SheetGeometry.ResolveMm(sheetSize);
        // An unresolved sheet size gives no corner, so the tool keeps its own placement rather
        // than dividing by zero.
        if (Width <= 0 || Height <= 0)
        {
            return null;
        }

        return SheetGeometry.NormalizedOfMm(
            anchor.FromTheLeft ? offset[0] : Width - offset[0],
            anchor.FromTheTop ? Height - offset[1] : offset[1],
            Width,
            Height);
    }

    /// <summary>
    /// An assembly drawing's bill of materials and its balloons, following the rows.
    ///
    /// Where the program carries no table habit, the table is still drawn with the tool's
    /// defaults, and each balloon names the part it points at.
    /// </summary>
    private static void LowerTables(
        OpLog ops,
        DrawingProgram program,
        ModelContextSummary model,
        ProgramSheetLayout layout,
        LoweredViews views)
    {
        if (!CarriesABillOfMaterials(program))
        {
            return;
        }

        // Hosts are tried in order: a non-reference, non-derived view with front first, then any
        // non-reference view, then any view by id. Null only when no view was drawn, and then no
        // table or balloons are emitted.
        LoweredView? host = BomHost(views);
        if (host is null)
        {
            return;
        }

        BomHabit? habit = program.TableHabit?.Bom;
        List<BomColumnHabit> columns = habit?.Columns ?? [];
        // Components are read from the model directly, so the expected row count equals the number
        // of balloons emitted.
        IReadOnlyList<string> parts = Ballooned(model);

        ProgramOp bill = ops.Add(
            "tables",
            "add_bom_table",
            Args(
                ("viewName", host.Handle),
                ("bomType", habit?.BomType is { Length: > 0 } type ? type : "parts_only"),
                ("bomNumbering", habit?.Numbering is { Length: > 0 } numbering ? numbering : "detailed"),
                ("detailedCutList", habit?.DetailedCutList ?? false),
                ("bomAnchorCorner", habit?.AnchorCorner),
                ("position", BomCorner(habit, layout.SheetSize) is { } cornered ? Point(cornered) : null),
                ("bomColumns", BomColumns(columns))),
            new ProgramStep
            {
                Source = habit is null ? "family_table" : "rule",
                RuleId = habit is null ? null : program.TableHabit?.RuleId,
                Rationale = habit is null
                    ? $"an assembly drawing lists its {parts.Count} part(s) in a bill of materials"
                    : $"the references list parts in a {habit.Describe()} bill of materials, "
                      + $"and this assembly has {parts.Count} part(s)",
            },
            dependsOn: new[] { host.OpId },
            expects: new[] { OpExpectation.BomRowPerComponent(parts.Count, columns.Select(column => column.Title).ToList()) },
            optional: false);

        // Balloons attach to the host after the table exists. Each balloon depends on both the
        // table op and its view op.
        LoweredView balloonHost = BalloonHost(habit, views, host);

        foreach (string part in parts)
        {
            ops.Add(
                "tables",
                "add_item_balloon",
                Args(
                    ("viewName", balloonHost.Handle),
                    ("component", part)),
                new ProgramStep
                {
                    Source = habit is null ? "family_table" : "rule",
                    RuleId = habit is null ? null : program.TableHabit?.RuleId,
                    Rationale = $"{part} carries the balloon that points at its bill-of-materials row",
                },
                dependsOn: new[] { bill.Id, balloonHost.OpId },
                expects: new[] { OpExpectation.LeaderAttachedTo(part) },
                optional: false);
        }
    }

    /// <summary>
    /// The table's columns as the typed tool takes them: each title with its custom property,
    /// falling back to the property its kind names. No columns yields none, and the tool keeps its
    /// own default list.
    /// </summary>
    private static JsonNode? BomColumns(IReadOnlyList<BomColumnHabit> columns)
    {
        JsonNode[] written = columns
            .Select(column => (Title: column.Title, Kind: BomColumnKind.For(column.Title), CustomProperty: column.CustomProperty))
            .Select(column => (JsonNode)new JsonObject
            {
                ["title"] = column.Title,
                ["customProperty"] = Supplied.Text(column.CustomProperty) ?? column.Kind.CustomProperty,
            })
            .ToArray();

        // Null drops the argument altogether, so the tool keeps its default columns instead of
        // receiving an empty list.
        return written.Length == 0 ? null : new JsonArray(written);
    }

    /// <summary>
    /// The view the balloons go on: the first of the program's balloon views, most balloons first,
    /// that this drawing got, otherwise the table's own host.
    /// </summary>
    private static LoweredView BalloonHost(BomHabit? habit, LoweredViews views, LoweredView host)
    {
        if (habit is not { BalloonViews.Count: > 0 })
        {
            return host;
        }

        // Candidates are tried most-balloons first. A candidate matches a drawn view by program id
        // or by view kind, case-insensitively. Ties keep the habit's order, because
        // OrderByDescending is stable.
        foreach (BalloonViewHabit candidate in habit.BalloonViews.OrderByDescending(view => view.Balloons))
        {
            LoweredView? view = Named(views, candidate.Role);
            if (view is not null)
            {
                return view;
            }
        }

        return host;
    }

    private static LoweredView? Named(LoweredViews views, string role) =>
        views.All.FirstOrDefault(view =>
            string.Equals(view.ProgramId, role, StringComparison.OrdinalIgnoreCase)
            || string.Equals(view.Spec.Kind, role, StringComparison.OrdinalIgnoreCase));

    private static bool CarriesABillOfMaterials(DrawingProgram program) =>
        PartTypes.IsAssembly(program.PartType.Type) || program.Archetype.Archetype == "assembly";

    /// <summary>The parts that get a balloon: unsuppressed, not sub-assemblies, named, once each, in name order.</summary>
    private static IReadOnlyList<string> Ballooned(ModelContextSummary model) =>
        (model.Geometry?.Components ?? new List<IndexedComponent>())
            .Where(component => !component.Suppressed && !component.IsSubAssembly)
            .Select(component => component.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The view the bill of materials hangs from: a non-derived host first, the front before the rest.</summary>
    private static LoweredView? BomHost(LoweredViews views) =>
        Hosts(views).FirstOrDefault(view => !AssemblyDrawingPolicy.IsDerived(view.Spec.Kind))
        ?? Hosts(views).FirstOrDefault()
        ?? views.All.OrderBy(view => view.ProgramId, StringComparer.OrdinalIgnoreCase).FirstOrDefault();

    private static IEnumerable<LoweredView> Hosts(LoweredViews views) =>
        views.All
            .Where(view => !view.Spec.ReferenceOnly)
            .OrderByDescending(view => string.Equals(view.ProgramId, "front", StringComparison.OrdinalIgnoreCase))
            .ThenBy(view => view.ProgramId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The title block, with the model's own identity in it. A field with no value stays blank.
    /// </summary>
    private static void LowerTitleBlock(
        OpLog ops,
        DrawingProgram program,
        ModelContextSummary model,
        ProgramSheetLayout layout,
        DateTime today,
        ProgramOp format)
    {
        TitleBlockPlan block = TitleBlockPlanBuilder.Build(
            model,
            layout.Scale,
            layout.SheetSize,
            today,
            company: SheetFormatPlaceholders.CompanyFromNoteTexts(program.Notes),
            drawnBy: null);

        // The format's company placeholder is settled here — the model's company where it carries
        // one, otherwise a wording that names the owner without naming one.
        string? ownedBy = Supplied.Text(block.Company);
        // Depends on the format op because the company placeholder lives in the format.
        ops.Add(
            "title_block",
            "fill_sheet_format_company",
            Args(("companyName", SheetFormatPlaceholders.OwnerOr(ownedBy))),
            new ProgramStep
            {
                Source = ownedBy is null ? "archetype_procedure" : "geometry",
                Rationale = ownedBy is null
                    ? "the model names no company, so the PROPRIETARY block names the owner without "
                      + "one rather than shipping the format's placeholder"
                    : "the sheet belongs to " + ownedBy + ", which the PROPRIETARY block names",
            },
            dependsOn: new[] { format.Id },
            optional: true);

        foreach ((TitleBlockSlot slot, string field, string? value) in TitleBlockWriter.SlotFields(block))
        {
            // Absent means absent.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            string written = TitleBlockValue.Meaningful(slot, value);
            ops.Add(
                "title_block",
                "update_title_block_field",
                Args(("fieldName", field), ("newText", written)),
                new ProgramStep
                {
                    Source = "geometry",
                    Rationale = "the title block states the model's " + field,
                },
                expects: new[] { OpExpectation.FieldReading(field, written) },
                optional: false);
        }
    }

    /// <summary>The sheet: created, formatted, scaled and projected.</summary>
    private static ProgramOp LowerSheet(
        OpLog ops,
        ProgramLoweringInput input,
        ProgramSheetLayout layout,
        string projection)
    {
        ProgramOp created = ops.Add(
            "sheet",
            "new_drawing",
            Args(
                ("sheetSize", layout.SheetSize),
                ("templatePath", Supplied.Text(input.TemplatePath))),
            new ProgramStep
            {
                Source = "family_table",
                Rationale = "the model is drawn on a " + layout.SheetSize + " sheet",
            },
            dependsOn: Array.Empty<string>(),
            creates: "sheet:active");

        // The sheet format: the references' own file where the style names one.
        ProgramOp format = ops.Add(
            "sheet",
            "attach_sheet_format",
            Args(
                ("sheetSize", layout.SheetSize),
                ("formatPath", Supplied.Text(input.Program.DocumentStyle?.SheetFormatFile)),
                ("templateSource", Supplied.Text(input.TemplateSource)),
                ("scale", Number(layout.Scale)),
                ("projection", projection)),
            new ProgramStep
            {
                Source = input.Program.DocumentStyle?.SheetFormatFile is { Length: > 0 } ? "rule" : "family_table",
                Rationale = input.Program.DocumentStyle?.SheetFormatFile is { Length: > 0 } named
                    ? "the reference drawings are drawn on '" + Path.GetFileName(named) + "'"
                    : "the sheet needs the border and title block of a " + layout.SheetSize + " format",
            },
            dependsOn: new[] { created.Id });

        // The document style's writable part is replayed onto the drawing after its format.
        if (DocumentStyleReplayer.WritablePart(input.Program.DocumentStyle) is { } stylePreferences)
        {
            string setting = "the standard's own drawings are set to "
                             + $"{stylePreferences.Preferences.Count} document "
                             + $"propert{(stylePreferences.Preferences.Count == 1 ? "y" : "ies")} and "
                             + $"{stylePreferences.TextFormats.Count} annotation text format(s), which is what "
                             + "makes arrow sizes, text heights and fonts read the way the customer draws";
            ops.Add(
                "sheet",
                "replay_document_style",
                Args(("documentStyle", JsonSerializer.SerializeToNode(stylePreferences))),
                new ProgramStep
                {
                    Source = "rule",
                    RuleId = stylePreferences.RuleId,
                    Rationale = setting,
                },
                dependsOn: new[] { format.Id });
        }

        // The draft's units are the model's own.
        LinearUnitKind modelUnit = LinearUnitVocabulary.Canonical(input.Model.LinearUnit);
        if (modelUnit != LinearUnitKind.None)
        {
            ops.Add(
                "sheet",
                "set_document_units",
                Args(
                    ("dimensionUnit", LinearUnitVocabulary.Token(modelUnit)),
                    ("draftingStandard", FamilyNames.Canonical(input.DraftingStandard))),
                new ProgramStep
                {
                    Source = "geometry",
                    Rationale = "the model is dimensioned in " + LinearUnitVocabulary.SheetDeclaration(modelUnit)
                                + ", so the drawing reads in it too",
                },
                dependsOn: new[] { created.Id });
        }

        // The projection is set before the scale.
        ops.Add(
            "sheet",
            "set_projection",
            Args(("projection", projection)),
            new ProgramStep
            {
                Source = "family_table",
                Rationale = $"{input.DraftingStandard} arranges projected views in {projection}",
            },
            dependsOn: new[] { created.Id });

        // The scale op depends only on sheet creation, not on the format.
        SheetScale(ops, layout, phase: "sheet", dependsOn: created.Id);
        return format;
    }

    private static void SheetScale(OpLog ops, ProgramSheetLayout layout, string phase, string? dependsOn = null)
    {
        string ratio = ScaleSheetSolver.Ratio(layout.Scale);
        ops.Add(
            phase,
            "set_sheet_scale",
            Args(("scale", Number(layout.Scale))),
            new ProgramStep
            {
                Source = "family_table",
                Rationale = phase == "sheet"
                    ? "the drawing is drawn at " + ratio + " on " + layout.SheetSize
                    : $"SOLIDWORKS moves the sheet scale while views are created, so {ratio} "
                      + "is re-stated before anything is laid out",
            },
            dependsOn: dependsOn is null ? null : new[] { dependsOn },
            expects: new[] { OpExpectation.SheetScaleOf(layout.Scale) });
    }

    /// <summary>Tool arguments, leaving out every entry without a value.</summary>
    private static JsonObject Args(params (string Name, JsonNode? Value)[] entries)
    {
        JsonObject arguments = new();
        foreach ((string name, JsonNode? value) in entries)
        {
            // A null entry is omitted entirely rather than written as a JSON null.
            if (value is not null)
            {
                arguments[name] = value;
            }
        }

        return arguments;
    }

    /// <summary>
    /// Rounded to six decimals. For example, 0.3333333333 becomes 0.333333. Point does not round,
    /// because its coordinates are already rounded to five decimals on the sheet.
    /// </summary>
    private static JsonNode Number(double value) => JsonValue.Create(Math.Round(value, ArgumentDecimals));

    private static JsonNode Point(double[] point) =>
        new JsonArray(JsonValue.Create(point[0]), JsonValue.Create(point[1]));

    private static JsonNode Millimetres(double[] point) =>
        new JsonArray(Number(point[0]), Number(point[1]));

    /// <summary>
    /// The program's dimensions, each on the view it names: hole callouts stacked beside the view,
    /// diameters and linear sizes in bands outside it unless the intent says where its text goes.
    /// </summary>
    private static void LowerDimensions(
        OpLog ops,
        DrawingProgram program,
        ModelContextSummary model,
        ProgramSheetLayout layout,
        Sheet sheet,
        LoweredViews views)
    {
        if (program.Dimensions.Count == 0)
        {
            return;
        }

        Dictionary<string, SheetFitEstimator.ViewFootprint> footprints = SheetFitEstimator
            .ViewFootprints(layout.Views, model.BoundingBoxMm, layout.Scale, false, null, null)
            .ToDictionary(footprint => footprint.Id, footprint => footprint, StringComparer.OrdinalIgnoreCase);

        double firstOffset = DimensionBandDefaults.FirstOffsetMetres(program.DimensionHabit, null);
        double pitch = DimensionBandDefaults.PitchMetres(program.DimensionHabit, null);
        DimensionStyle? style = program.DimensionStyle;
        Dictionary<(string View, bool Horizontal), int> bands = new();
        HashSet<(string View, int Axis)> overalls = new();
        HashSet<(string View, double Value)> callouts = new();
        Dictionary<string, int> calloutRows = new(StringComparer.OrdinalIgnoreCase);

        foreach (DimensionIntent intent in program.Dimensions)
        {
            LoweredView? view = views.Find(intent.View);
            if (view is null)
            {
                continue;
            }

            ProgramView? programView = program.Views.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, intent.View, StringComparison.OrdinalIgnoreCase));
            ViewBox outline = Outline(view, footprints);

            if (intent.Kind == "callout")
            {
                // Callouts are deduplicated by view and value. A callout with no value counts as
                // 0, so only one valueless callout per view is drawn.
                if (callouts.Add((intent.View, intent.ValueMm.GetValueOrDefault())))
                {
                    HoleCallout(ops, sheet, view, outline, intent, calloutRows, pitch);
                }

                continue;
            }

            // Every kind except callouts needs an axis. Without one the intent produces no op and
            // takes no band row.
            if (intent.Axis is not { } axis)
            {
                continue;
            }

            // Only the first overall dimension per view and axis is drawn. Repeats are dropped
            // before they take up a band row.
            if (intent.Kind == "overall" && !overalls.Add((intent.View, axis)))
            {
                continue;
            }

            // A diameter intent measured along the view's own axis is drawn as a diameter, and its
            // band counts as horizontal. Any other diameter intent is drawn as a linear dimension
            // across the other in-plane axis, through MeasuredAcross.
            if (StatesADiameter(intent, programView, axis))
            {
                (double X, double Y) anchor = TextAnchor(view, intent)
                    ?? BandAnchor(outline, true, bands, intent.View, firstOffset, pitch);
                Diameter(ops, sheet, view, intent, anchor, style);
            }
            else if (MeasuredAcross(intent, programView, axis) is { } across)
            {
                bool horizontal = Horizontal(programView, across);
                (double X, double Y) anchor = TextAnchor(view, intent)
                    ?? BandAnchor(outline, horizontal, bands, intent.View, firstOffset, pitch);
                Linear(ops, sheet, view, intent, horizontal, anchor, style);
            }
        }

        // Every view that got a banded dimension or a callout gets one arrangement pass, after all
        // its dimensions exist.
        ArrangeDimensionedViews(ops, views, bands.Select(row => row.Key.View).Concat(calloutRows.Keys));
    }

    private static void ArrangeLabelledViews(OpLog ops, DrawingProgram program, LoweredViews views)
    {
        ArrangeDimensionedViews(
            ops,
            views,
            program.Annotations
                .Where(intent => !intent.PartSpecific && intent.View is { Length: > 0 })
                .Select(intent => intent.View!));
    }

    /// <summary>One arrangement pass per view that carries dimension or annotation text.</summary>
    private static void ArrangeDimensionedViews(OpLog ops, LoweredViews views, IEnumerable<string> dimensioned)
    {
        foreach (string viewId in dimensioned.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            LoweredView? view = views.Find(viewId);
            // Skips a view that already has an arrangement op. Dimensions and labelled annotations
            // both route here, so without this check a view could be arranged twice.
            if (view is null
                || ops.Ops.Any(op =>
                    op.Tool == "arrange_view_annotations"
                    && op.Arguments["viewName"]?.GetValue<string>() == view.Handle))
            {
                continue;
            }

            ops.Add(
                "annotations",
                "arrange_view_annotations",
                Args(("viewName", view.Handle)),
                new ProgramStep
                {
                    Source = "archetype_procedure",
                    Rationale = "dimension text lands where the band puts it, which can sit over the view or "
                                + "between its own arrowheads; the lane solver moves the text, never the view",
                },
                dependsOn: new[] { view.OpId });
        }
    }

    /// <summary>A dimension's arguments, with the program's unit and precision where its style overrides them.</summary>
    private static (string Name, JsonNode? Value)[] Written(DimensionStyle? style, params (string Name, JsonNode? Value)[] arguments)
    {
        // Unit, denominator and precision are appended only when the style overrides. Null values
        // among them drop out in Args.
        if (style is null || !style.Overrides)
        {
            return arguments;
        }

        return arguments
            .Append(("dimensionUnit", (JsonNode?)style.DimensionUnit))
            .Append(("fractionDenominator", style.FractionDenominator is { } denominator ? (JsonNode?)JsonValue.Create(denominator) : null))
            .Append(("precision", style.Decimals is { } decimals ? (JsonNode?)JsonValue.Create(decimals) : null))
            .ToArray();
    }

    private static bool StatesADiameter(DimensionIntent intent, ProgramView? view, int axis) =>
        intent.Kind == "size_diameter" && view is not null && view.ViewAxis == axis;

    private static void Diameter(
        OpLog ops,
        Sheet sheet,
        LoweredView view,
        DimensionIntent intent,
        (double X, double Y) anchor,
        DimensionStyle? style)
    {
        ops.Add(
            "dimensions",
            "add_diameter_dimension",
            Args(Written(
                style,
                ("viewName", view.Handle),
                ("position", Point(sheet.NormalizedOfMetres(anchor.X, anchor.Y))))),
            intent.Step,
            dependsOn: new[] { view.OpId },
            expects: intent.ValueMm is { } value
                ? new[] { OpExpectation.DimensionValueOf(value) }
                : Array.Empty<OpExpectation>(),
            optional: true);
    }

    private static void Linear(
        OpLog ops,
        Sheet sheet,
        LoweredView view,
        DimensionIntent intent,
        bool horizontal,
        (double X, double Y) anchor,
        DimensionStyle? style)
    {
        OpExpectation[] expects = intent.ValueMm is { } value
            ? new[] { OpExpectation.DimensionValueOf(value) }
            : Array.Empty<OpExpectation>();

        ops.Add(
            "dimensions",
            "add_linear_dimension",
            Args(Written(
                style,
                ("viewName", view.Handle),
                ("orientation", horizontal ? "horizontal" : "vertical"),
                ("position", Point(sheet.NormalizedOfMetres(anchor.X, anchor.Y))))),
            intent.Step,
            dependsOn: new[] { view.OpId },
            expects: expects,
            optional: true);
    }

    /// <summary>The axis a linear dimension measures along, or null where the intent is not drawn as one.</summary>
    private static int? MeasuredAcross(DimensionIntent intent, ProgramView? view, int axis)
    {
        if (intent.Kind != "size_diameter")
        {
            // Kinds outside the banded list, other than diameters and callouts, produce nothing.
            return BandedKinds.Contains(intent.Kind) ? axis : null;
        }

        // A diameter intent is drawn as a linear one only when it does not lie along the view's
        // axis. Its measured direction is then the other in-plane axis, or null where the view
        // does not name its plane axes.
        return view is null || view.ViewAxis != axis ? AcrossAxis(view, axis) : null;
    }

    private static void HoleCallout(
        OpLog ops,
        Sheet sheet,
        LoweredView view,
        ViewBox outline,
        DimensionIntent intent,
        Dictionary<string, int> rows,
        double pitchMetres)
    {
        // The first callout on a view gets row 0 and each later one the next row. Rows are kept
        // per view id, so callouts on different views stack independently.
        rows[view.ProgramId] = rows.TryGetValue(view.ProgramId, out int row) ? row + 1 : 0;
        (double X, double Y) at = (outline.RightM + CalloutGapMetres, outline.TopM - (rows[view.ProgramId] * pitchMetres));

        ops.Add(
            "dimensions",
            "add_hole_callout",
            Args(
                ("viewName", view.Handle),
                ("position", Point(sheet.NormalizedOfMetres(at.X, at.Y))),
                ("holeDiameterMm", intent.ValueMm is { } diameter && diameter > 0 ? Number(diameter) : null)),
            intent.Step,
            dependsOn: new[] { view.OpId },
            expects: new[] { OpExpectation.AtLeastOneAnnotation() },
            optional: true);
    }

    private static int? AcrossAxis(ProgramView? view, int axis)
    {
        if (view?.PlaneAxes is not { Length: >= 2 } axes)
        {
            return null;
        }

        // The measured axis is swapped for its partner in the view plane. For example, with plane
        // axes [0, 2] and axis 2, the result is 0. Null where the axis is not in the plane.
        if (axes[0] == axis)
        {
            return axes[1];
        }

        return axes[1] == axis ? axes[0] : null;
    }

    private static bool Horizontal(ProgramView? view, int axis)
    {
        if (view?.PlaneAxes is { Length: >= 2 } axes)
        {
            if (axes[0] == axis)
            {
                return true;
            }

            if (axes[1] == axis)
            {
                return false;
            }
        }

        // Without a matching plane axis, axis 1 reads as vertical and every other axis as
        // horizontal.
        return axis != 1;
    }

    /// <summary>The view's outline on the sheet, in metres; a point where its footprint is unknown.</summary>
    private static ViewBox Outline(LoweredView view, IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints)
    {
        double x = UnitConvert.MmToMeters(view.CentreMm[0]);
        double y = UnitConvert.MmToMeters(view.CentreMm[1]);
        // Without a footprint the outline collapses to the centre, so bands and callouts are
        // offset from the centre point.
        if (!footprints.TryGetValue(view.ProgramId, out SheetFitEstimator.ViewFootprint footprint))
        {
            return new ViewBox(x, y, x, y);
        }

        double halfWidth = UnitConvert.MmToMeters(footprint.WidthMm) / 2;
        double halfHeight = UnitConvert.MmToMeters(footprint.HeightMm) / 2;
        return new ViewBox(x - halfWidth, y - halfHeight, x + halfWidth, y + halfHeight);
    }

    /// <summary>
    /// Horizontal bands sit below the view's centre, and vertical bands left of it.
    /// </summary>
    private static (double X, double Y) Outset(ViewBox outline, bool horizontal, double offsetMetres) =>
        horizontal
            ? (outline.CentreXM, outline.BottomM - offsetMetres)
            : (outline.LeftM - offsetMetres, outline.CentreYM);

    /// <summary>The next free band below (horizontal) or left of (vertical) the view.</summary>
    private static (double X, double Y) BandAnchor(
        ViewBox outline,
        bool horizontal,
        Dictionary<(string View, bool Horizontal), int> rows,
        string viewId,
        double firstOffsetMetres,
        double pitchMetres)
    {
        (string, bool) key = (viewId, horizontal);
        // The first dimension in a band gets row 0, which places it at the first offset. Each
        // later one on the same view and orientation sits one pitch further out. Horizontal and
        // vertical bands count separately.
        rows[key] = rows.TryGetValue(key, out int row) ? row + 1 : 0;
        return Outset(outline, horizontal, firstOffsetMetres + (rows[key] * pitchMetres));
    }

    /// <summary>Where the intent puts its text, relative to the view's centre; null where it says nothing.</summary>
    private static (double X, double Y)? TextAnchor(LoweredView view, DimensionIntent intent)
    {
        // Offsets are in millimetres from the drawn centre, not from the band.
        if (intent.TextAtMm is not { Length: >= 2 } at)
        {
            return null;
        }

        return (
            UnitConvert.MmToMeters(view.CentreMm[0] + at[0]),
            UnitConvert.MmToMeters(view.CentreMm[1] + at[1]));
    }

    /// <summary>Every view the program draws, keyed by its program id.</summary>
    private static LoweredViews LowerViews(OpLog ops, ProgramSheetLayout layout, Sheet sheet, string? modelPath)
    {
        LoweredViews lowered = new();

        foreach (DrawingViewSpec spec in BasePhase(layout))
        {
            LowerBaseView(ops, spec, sheet, layout, lowered, modelPath);
        }

        return lowered;
    }

    /// <summary>
    /// Drawn after every base view, because each one is made from a parent view — and sections
    /// after the other derived views.
    /// </summary>
    private static void LowerDerivedViews(OpLog ops, ProgramSheetLayout layout, Sheet sheet, LoweredViews views)
    {
        DerivedLabels labels = new();

        foreach (DrawingViewSpec spec in DerivedPhase(layout))
        {
            LowerDerivedView(ops, spec, sheet, layout, views, labels);
        }

        foreach (DrawingViewSpec spec in SectionPhase(layout))
        {
            LowerDerivedView(ops, spec, sheet, layout, views, labels);
        }
    }

    /// <summary>
    /// The views this drawing actually gets, in <see cref="ViewExecutionOrder.Order"/>'s order:
    /// of the views cut from their parent with arrows, only the first is drawn — see
    /// <see cref="ViewExecutionPlanner.IsArrowedCutFromParent"/>.
    /// </summary>
    private static IEnumerable<DrawingViewSpec> Creatable(ProgramSheetLayout layout)
    {
        // Only the first arrowed cut-from-parent view in execution order is yielded. Every later
        // one is dropped from all three phases, because each phase re-enumerates this sequence and
        // meets the same first cut.
        string? cutGranted = null;
        // The base, derived and section phases each filter this same ordered sequence, so views
        // within a phase keep the execution order.
        foreach (DrawingViewSpec spec in ViewExecutionOrder.Order(layout.Views).Ordered)
        {
            if (!ViewExecutionPlanner.IsArrowedCutFromParent(spec))
            {
                yield return spec;
            }
            else if (cutGranted == null)
            {
                cutGranted = spec.Id;
                yield return spec;
            }
        }
    }

    private static IEnumerable<DrawingViewSpec> BasePhase(ProgramSheetLayout layout) =>
        Creatable(layout).Where(spec => !IsSection(spec) && !ViewCreationIntents.IsParentDerived(spec.CreationIntent));

    private static IEnumerable<DrawingViewSpec> DerivedPhase(ProgramSheetLayout layout) =>
        Creatable(layout).Where(spec => ViewCreationIntents.IsParentDerived(spec.CreationIntent));

    private static IEnumerable<DrawingViewSpec> SectionPhase(ProgramSheetLayout layout) =>
        Creatable(layout).Where(IsSection);

    private static bool IsSection(DrawingViewSpec spec) =>
        string.Equals(spec.CreationIntent, "section_from_parent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A base view: a named model view, a sheet-metal flat pattern, or a view projected from a
    /// view already drawn. Anything else, or a view without an id or a centre, is skipped.
    /// </summary>
    private static void LowerBaseView(
        OpLog ops,
        DrawingViewSpec spec,
        Sheet sheet,
        ProgramSheetLayout layout,
        LoweredViews views,
        string? modelPath)
    {
        // A view with no id or no centre is not drawn. Views derived from it then find no parent
        // and are skipped too.
        if (string.IsNullOrEmpty(spec.Id) || spec.NormalizedCenter is not { Length: >= 2 } normalized)
        {
            return;
        }

        if (ViewCreationIntents.IsNamedModelView(spec.CreationIntent))
        {
            string? viewKind = Supplied.Text(spec.ModelViewName);
            if (viewKind is null)
            {
                return;
            }

            Create(
                ops,
                spec,
                sheet,
                layout,
                views,
                Args(
                    ("viewKind", viewKind),
                    ("center", Point(sheet.OnThePaper(normalized))),
                    ("modelPath", modelPath),
                    ("scale", ScaleOverride(spec, layout))));
            return;
        }

        if (ViewCreationIntents.IsFlatPattern(spec.CreationIntent))
        {
            Create(
                ops,
                spec,
                sheet,
                layout,
                views,
                Args(
                    ("center", Point(sheet.OnThePaper(normalized))),
                    ("configuration", Supplied.Text(spec.ConfigName)),
                    ("hideBendLines", spec.HideBendLines is true ? JsonValue.Create(true) : null)),
                parent: null,
                tool: "add_flat_pattern_view");

            return;
        }

        // Only projected views remain here. Other intents that are neither sections nor
        // parent-derived emit nothing.
        if (!string.Equals(spec.CreationIntent, "projected_from_parent", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The parent must already be drawn, so a projected view whose parent comes later in
        // execution order is dropped.
        LoweredView? parent = views.Find(spec.ParentViewId);
        if (parent is null)
        {
            return;
        }

        Create(
            ops,
            spec,
            sheet,
            layout,
            views,
            Args(
                ("viewKind", "projected"),
                ("parentViewName", parent.Handle),
                ("center", Point(sheet.OnThePaper(normalized))),
                // Absent where the view sits at the sheet scale.
                ("scale", ScaleOverride(spec, layout))),
            parent);
    }

    private static void LowerDerivedView(
        OpLog ops,
        DrawingViewSpec spec,
        Sheet sheet,
        ProgramSheetLayout layout,
        LoweredViews views,
        DerivedLabels labels)
    {
        // A derived view whose parent was not drawn is skipped before claiming a label, so it uses
        // up no letter.
        if (string.IsNullOrEmpty(spec.Id)
            || spec.NormalizedCenter is not { Length: >= 2 } normalized
            || views.Find(spec.ParentViewId) is not { } parent)
        {
            return;
        }

        // The label is claimed once, across the whole drawing: the requested letter where it is
        // still free, otherwise the next free one in the sequence.
        string letter = labels.Claim(spec);

        if (string.Equals(spec.CreationIntent, "detail_from_parent", StringComparison.OrdinalIgnoreCase))
        {
            if (spec.DetailCenterOffset is not { Length: >= 2 } offset || spec.DetailRadius is not { } radius)
            {
                return;
            }

            Create(
                ops,
                spec,
                sheet,
                layout,
                views,
                Args(
                    ("viewName", parent.Handle),
                    ("center", Point(sheet.OnThePaper(normalized))),
                    ("regionCenterMm",
                        Point(new[]
                        {
                            UnitConvert.MetersToMm(offset[0]),
                            UnitConvert.MetersToMm(offset[1]),
                        })),
                    ("regionRadiusMm", Number(UnitConvert.MetersToMm(radius))),
                    ("scale", spec.Scale is { } scale && scale > 0 ? Number(scale) : null),
                    ("label", letter)),
                parent,
                tool: "add_detail_view",
                phase: "derived_views");

            return;
        }

        bool section = IsSection(spec);
        // An auxiliary view needs a fold angle. Without one, a non-section view is dropped after
        // taking a label.
        if (!section && spec.AuxiliaryFoldAngleDegrees is null)
        {
            return;
        }

        Create(
            ops,
            spec,
            sheet,
            layout,
            views,
            Args(
                ("viewKind", section ? "section" : "auxiliary"),
                ("parentViewName", parent.Handle),
                ("center", Point(sheet.OnThePaper(normalized))),
                ("foldAngleDegrees", section || spec.AuxiliaryFoldAngleDegrees is null ? null : Number(spec.AuxiliaryFoldAngleDegrees.Value)),
                ("orientation", !section ? null : spec.SectionVertical == false ? "horizontal" : "vertical"),
                ("cutOffsetMm", !section || spec.SectionOffset is not { } cut || cut == 0 ? null : Number(UnitConvert.MetersToMm(cut))),
                ("label", section ? letter : null),
                ("scale", ScaleOverride(spec, layout))),
            parent,
            "add_drawing_view",
            "derived_views");
    }

    /// <summary>
    /// Creates a view and records what it should be, so a landing the application moved away from
    /// is measured rather than assumed.
    /// </summary>
    private static void Create(
        OpLog ops,
        DrawingViewSpec spec,
        Sheet sheet,
        ProgramSheetLayout layout,
        LoweredViews views,
        JsonObject arguments,
        LoweredView? parent = null,
        string tool = "add_drawing_view",
        string phase = "views")
    {
        // The expected centre is clamped onto the paper, matching the clamped point the tool is
        // given.
        double[] center = sheet.MillimetresOfNormalized(spec.NormalizedCenter!);

        List<OpExpectation> expects =
        [
            OpExpectation.ViewPlacedAt(center[0], center[1]),
        ];

        // A view scale is expected only where it differs from the sheet scale.
        if (ScaleOf(spec, layout) is { } scale)
        {
            expects.Add(OpExpectation.ViewScaleOf(scale));
        }

        ProgramOp created = ops.Add(
            phase,
            tool,
            arguments,
            new ProgramStep
            {
                Source = "archetype_procedure",
                Rationale = spec.Reason
                            + (!sheet.IsOffThePaper(spec.NormalizedCenter)
                                ? ""
                                : " — the layout put this view off the paper, so it is drawn at the "
                                  + "nearest point on it and the spacing rules move it from there"),
            },
            parent is null ? null : new[] { parent.OpId },
            ToolHandles.View(spec.Id),
            expects,
            optional: !spec.Required);

        // Registered by program id, case-insensitively. A later view with the same id replaces the
        // earlier one for lookups.
        views.Add(new LoweredView(spec.Id, created.Id, ToolHandles.View(spec.Id), spec, center));

        // A display mode the spec names is set on its own, after the view exists.
        if (spec.DisplayMode is { Length: > 0 } displayMode)
        {
            ops.Add(
                phase,
                "set_view_display_mode",
                Args(
                    ("viewName", ToolHandles.View(spec.Id)),
                    ("displayMode", displayMode)),
                new ProgramStep
                {
                    Source = "rule",
                    Rationale = $"the references show a {spec.Kind} view {displayMode}",
                },
                dependsOn: new[] { created.Id },
                optional: true);
        }
    }

    private static JsonNode? ScaleOverride(DrawingViewSpec spec, ProgramSheetLayout layout)
    {
        return ScaleOf(spec, layout) is { } value ? Number(value) : null;
    }

    private static double? ScaleOf(DrawingViewSpec spec, ProgramSheetLayout layout)
    {
        // A scale within 1e-9 of the sheet scale counts as the sheet scale, so no override is
        // sent.
        return spec.Scale is { } value && value > 0 && Math.Abs(value - layout.Scale) > ScaleOverrideEpsilon
            ? value
            : null;
    }

    /// <summary>
    /// The sheet's dimensions, and mm↔metres conversion done once so no other line here repeats it.
    /// </summary>
    private sealed record Sheet(double WidthMm, double HeightMm)
    {
        public static Sheet Of(string sheetSize)
        {
            (double width, double height) = SheetGeometry.ResolveMm(sheetSize);
            return new Sheet(width, height);
        }

        public double WidthM => UnitConvert.MmToMeters(WidthMm);

        public double HeightM => UnitConvert.MmToMeters(HeightMm);

        /// <summary>A position in metres from the sheet's lower-left, as a normalised pair held on the sheet.</summary>
        public double[] NormalizedOfMetres(double xMetres, double yMetres) =>
            Rounded(SheetGeometry.ToNormalized(xMetres, yMetres, WidthM, HeightM));

        /// <summary>
        /// A normalised position held onto the paper, for where the tool must be handed a point
        /// that exists.
        /// </summary>
        public double[] OnThePaper(double[] normalized) => Rounded(normalized);

        /// <summary>Whether a normalised position lies outside the sheet.</summary>
        public bool IsOffThePaper(double[] normalized) =>
            normalized is { Length: >= 2 }
            && (normalized[0] != Clamp01(normalized[0]) || normalized[1] != Clamp01(normalized[1]));

        /// <summary>A point held onto the sheet, in millimetres.</summary>
        public double[] MillimetresOfNormalized(double[] normalized)
        {
            return
            [
                Clamp01(normalized[0]) * WidthMm,
                Clamp01(normalized[1]) * HeightMm,
            ];
        }

        /// <summary>
        /// Clamped to the sheet, then rounded to five decimals.
        /// </summary>
        private static double[] Rounded(double[] normalized) =>
            [Math.Round(Clamp01(normalized[0]), 5), Math.Round(Clamp01(normalized[1]), 5)];

        private static double Clamp01(double value) => Math.Clamp(value, 0d, 1d);
    }

    /// <summary>
    /// One view as it was actually drawn, which is what a later view is positioned against and
    /// what a dimension on it is made against.
    /// </summary>
    private sealed record LoweredView(string ProgramId, string OpId, string Handle, DrawingViewSpec Spec, double[] CentreMm);

    private readonly record struct ViewBox(double LeftM, double BottomM, double RightM, double TopM)
    {
        public double CentreXM => (LeftM + RightM) / 2;

        public double CentreYM => (BottomM + TopM) / 2;
    }

    /// <summary>
    /// The drawing as it is being built: views by program id so a dimension can find the one it
    /// belongs to.
    /// </summary>
    private sealed class LoweredViews
    {
        public IEnumerable<LoweredView> All => _byProgramId.Values;

        public void Add(LoweredView view) => _byProgramId[view.ProgramId] = view;

        public LoweredView? Find(string? programId) =>
            programId is not null && _byProgramId.TryGetValue(programId, out LoweredView? view) ? view : null;

        private readonly Dictionary<string, LoweredView> _byProgramId = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The labels of derived views, each claimed once across the drawing.</summary>
    private sealed class DerivedLabels
    {
        public string Claim(DrawingViewSpec spec)
        {
            string? requested = spec.SectionLineRef;
            // A requested label is honoured only if it is a single upper-case ASCII letter not yet
            // claimed. Claims compare case-insensitively, so a later request for "a" after "A"
            // falls through to the sequence.
            if (requested is { Length: 1 } && char.IsAsciiLetterUpper(requested[0]) && _claimed.Add(requested))
            {
                return requested;
            }

            // Walks the sequence from its start, so gaps left by earlier requested letters are
            // filled first. For example, with "A" and "C" claimed, the next claim gets "B".
            for (int index = 0; ; index++)
            {
                string label = SectionLabelSequence.LabelForIndex(index);
                if (_claimed.Add(label))
                {
                    return label;
                }

                // Stops when the sequence returns the same label for the next index, so an
                // exhausted sequence ends the loop and hands back a label already in use rather
                // than spinning forever.
                if (label == SectionLabelSequence.LabelForIndex(index + 1))
                {
                    return label;
                }
            }
        }

        private readonly HashSet<string> _claimed = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The ordered realisation of the drawing, with the intent each step carries.</summary>
    private sealed class OpLog
    {
        public IReadOnlyList<ProgramOp> Ops => _ops;

        public ProgramOp Add(
            string phase,
            string tool,
            JsonObject arguments,
            ProgramStep step,
            IReadOnlyList<string>? dependsOn = null,
            string? creates = null,
            IReadOnlyList<OpExpectation>? expects = null,
            bool optional = false)
        {
            // Every op's arguments carry its reason, overwriting any "reason" entry the caller
            // supplied.
            arguments["reason"] = Reason(step, tool);

            var created = new ProgramOp
            {
                Id = $"op-{_ops.Count + 1}",
                Tool = tool,
                Mode = "user_requested",
                Phase = phase,
                Arguments = arguments,
                Step = step,
                DependsOn = dependsOn?.ToList() ?? NoDependencies.ToList(),
                Creates = creates,
                Expects = expects?.ToList() ?? [],
                Optional = optional,
            };

            _ops.Add(created);
            return created;
        }

        /// <summary>
        /// The op's reason: what caused it, which for a drafting program is the step it lowered.
        /// A step without wording still gets a reason.
        /// </summary>
        private static string Reason(ProgramStep step, string tool) =>
            Supplied.Text(step.Rationale)?.Trim() ?? tool + " is what the drafting program calls for here";

        private readonly List<ProgramOp> _ops = [];

        private static readonly string[] NoDependencies = Array.Empty<string>();
    }

    private const string RevisionBlock = "RevisionBlock";

    /// <summary>The decimals every number argument is rounded to.</summary>
    private const int ArgumentDecimals = 6;

    /// <summary>The distance between successive notes on the note block, in metres.</summary>
    private const double NoteSpacingMetres = 0.008;

    /// <summary>
    /// Where the notes start, as a fraction of the sheet's width, when the program carries no
    /// corner for them.
    /// </summary>
    private const double NoteInset = 0.05;

    /// <summary>The gap between a view's right edge and its hole callouts, in metres.</summary>
    private const double CalloutGapMetres = 0.012;

    private const double ScaleOverrideEpsilon = 1e-9;

    /// <summary>The dimension kinds drawn as linear dimensions in a band.</summary>
    private static readonly string[] BandedKinds = ["overall", "size_linear", "location", "pitch"];
}
