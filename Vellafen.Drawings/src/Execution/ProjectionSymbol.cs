using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The projection symbol — the glyph. VELLAFEN owns the vector and no font owns the shape. The only
/// difference between one convention and another is <i>which one is drawn</i>. So one implementor
/// draws it, and the decision of when to draw it and where is made in one place.
/// </summary>
/// <remarks>
/// The mark is a block, not loose lines. Loose lines could not be told from the format's rule
/// lines, so the next pass could neither find the symbol nor replace it. The block's instance and
/// its feature carry <c>NamePrefix</c> in their names, and that is how they are found again. The
/// mark is written into the sheet format, the sketch the title block it sits in is drawn in.
/// </remarks>
public static class ProjectionSymbol
{
    /// <summary>What a <i>VELLAFEN</i> projection symbol is named — the block, and the feature it stands as.</summary>
    /// <remarks>
    /// A prefix, not an exact name. The instance is named for the angle, and the feature for the
    /// angle and the sheet, and both are found by this prefix alone. A block whose name does not
    /// carry it — the user's own, or a template's — is never moved or removed.
    /// </remarks>
    public const string NamePrefix = "VELLAFEN projection ";

    /// <summary>Not "delete dimensions too", which would take the dimensions anchored to it.</summary>
    private const int NoDeleteOptions = 0;

    /// <summary>No selection mark; nothing that follows reads one.</summary>
    private const int NoMark = 0;

    /// <summary>The depth of the sheet plane.</summary>
    private const double OnTheSheet = 0;

    /// <summary>
    /// Draw the mark on a sheet <i>VELLAFEN</i> is building, when the plan and the template the
    /// drawing was created from call for it.
    /// </summary>
    public static ProjectionSymbolDrawn DrawOnAVellafenSheet(ISldWorks swApp,
        IModelDoc2 drawingModelDoc, DrawingPlan plan,
        string createdFromTemplate, List<string> warnings)
    {
        // The plan and the template decide whether the symbol belongs on the sheet at all. When
        // they do not, nothing is drawn and no warning is added.
        if (!TemplateTier.DrawsTheProjectionSymbol(plan, createdFromTemplate))
            return null;
        return Draw(swApp, drawingModelDoc, warnings);
    }

    /// <summary>
    /// Draw the mark, or put its absence on the record — and never fault the build: a sheet without
    /// the symbol is a drawing, and one with no drawing is none.
    /// </summary>
    public static ProjectionSymbolDrawn Draw(ISldWorks swApp,
        IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        // A document that is not a drawing gets no mark and no warning, since there is no sheet to
        // speak of.
        if (drawingModelDoc is not IDrawingDoc drawing)
            return null;

        // No projection, or no size of its own: nothing to draw the glyph for, and the absence said
        // for the reason it is.
        string projection = DrawingSheetSetup.ReadProjection(drawing);
        if (projection == null) return NotDrawn(warnings, "the sheet states no projection angle");
        // ReadSheetSize answers a nullable pair. Only when it is present are width and height
        // bound; otherwise the sheet has no size to place against.
        if (DrawingDocumentProbe.ReadSheetSize(drawing) is not (var width, var height))
            return NotDrawn(warnings, "the sheet states no size");

        // A missing sheet name becomes "" so the feature name can still be built.
        string name = DrawingSheetEditOps.CurrentSheetName(drawing) ?? "";

        // The sheet as the mark needs it, with the notes already on it as occupied boxes.
        SheetToMark sheet = new(swApp, drawingModelDoc, projection, name, width, height,
            SheetNoteReader.CollectSheetNoteBoxesMetres(drawingModelDoc));
        // Mark runs inside the format edit, because its lines and blocks live in the format
        // sketch.
        return InTheOpenFormat(drawingModelDoc, drawing, warnings, () => Mark(sheet, warnings));
    }

    /// <summary>
    /// Whether the drawing holds a block whose feature <i>VELLAFEN</i> named as its projection
    /// symbol.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when the question could not be asked — which the caller must read as
    /// the alarm it is, not as <i>no</i>.
    /// </returns>
    public static bool? IsCarried(IModelDoc2 drawingModelDoc)
    {
        try
        {
            // A definition with no feature has a null name, and IsVellafens treats that as not
            // VELLAFEN's.
            return Definitions(drawingModelDoc).Any(definition =>
                IsVellafens(definition.GetFeature()?.Name));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Whether the active sheet's format carries <i>VELLAFEN</i>'s symbol, settled: one warning when
    /// the question could not be asked, and then no.
    /// </summary>
    public static bool CarriedHere(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        // A readable answer is returned as it is. Only "could not be read" falls through to the
        // warning.
        if (IsCarriedOnTheActiveSheet(drawingModelDoc) is { } carried) return carried;
        warnings.Add("projection symbol: whether this sheet carries VELLAFEN's symbol could not be"
            + " read — check the symbol in the title block matches the sheet's projection angle");
        // After the warning, the unknown answer is settled as not carried.
        return false;
    }

    /// <summary>
    /// Keep the mark of a sheet <i>VELLAFEN</i> finds rather than builds in step with its format:
    /// drawn again while the format is <i>VELLAFEN</i>'s, taken away when it is not. Returns the mark
    /// drawn, or <see langword="null"/> when none was.
    /// </summary>
    public static ProjectionSymbolDrawn FollowTheFormat(ISldWorks swApp,
        IModelDoc2 drawingModelDoc, bool formatIsVellafens, List<string> warnings)
    {
        if (drawingModelDoc is not IDrawingDoc drawing) return null;
        // When the format is not VELLAFEN's, any earlier VELLAFEN mark is removed. A failure to remove
        // it is not reported from here.
        return formatIsVellafens
            ? Draw(swApp, drawingModelDoc, warnings)
            : InTheOpenFormat(drawingModelDoc, drawing, warnings, () =>
            {
                RemoveFromTheOpenFormat(drawingModelDoc);
                return null;
            });
    }

    /// <summary>
    /// The exclusion boxes — <c>[minX, minY, maxX, maxY]</c> in sheet metres, one per
    /// <i>VELLAFEN</i> projection-symbol instance now in the open format, each the instance's
    /// placement point — so that notes placed later keep clear of the symbol;
    /// <see langword="null"/> when they could not be read.
    /// </summary>
    public static IReadOnlyList<double[]> SpotsOnTheOpenFormat(IModelDoc2 drawingModelDoc)
    {
        try
        {
            return VellafensOnTheOpenFormat(drawingModelDoc)
                .Select(instance => instance.InstancePosition?.ArrayData as double[])
                .OfType<double[]>()
                .Where(at => at.Length >= 2)
                .Select(at => new[] { at[0], at[1], at[0], at[1] })
                .ToList();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Whether the open format of the active sheet holds a <i>VELLAFEN</i> symbol instance — asked
    /// only when the drawing holds such a block at all; <see langword="null"/> when it could not be
    /// read.
    /// </summary>
    private static bool? IsCarriedOnTheActiveSheet(IModelDoc2 drawingModelDoc)
    {
        // "Could not read" passes through as null rather than becoming no. A drawing with no
        // VELLAFEN block answers false without opening the format edit at all.
        if (IsCarried(drawingModelDoc) is not { } defined) return null;
        if (!defined || drawingModelDoc is not IDrawingDoc drawing) return false;
        try
        {
            // Instances are only visible in the format while it is being edited, so the question
            // is asked inside the edit.
            return EditingTheFormat(drawingModelDoc, drawing,
                () => VellafensOnTheOpenFormat(drawingModelDoc).Any());
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Clears the format of any earlier mark, finds a site for the new one, and draws it there at
    /// exact coordinates.
    /// </summary>
    private static ProjectionSymbolDrawn Mark(SheetToMark sheet, List<string> warnings)
    {
        IModelDoc2 doc = sheet.Doc;

        // One format, one mark — so one already here is removed before the new one is placed, and
        // one that could not be taken off stops the drawing: a second block beside it would
        // contradict it.
        if (!RemoveFromTheOpenFormat(doc))
            return NotDrawn(warnings,
                "the symbol already on the sheet could not be removed, and a second one would contradict it");

        // The lines are read after the old mark is removed, so the placement never stands against
        // strokes that are gone.
        FormatSketchLines.Reading reading = FormatSketchLines.OfOpenTemplate(doc);
        // A format that could not be read gives no lines to place against, so no site is searched
        // for.
        if (reading.Fault != null)
            return NotDrawn(warnings, $"the sheet format could not be read ({reading.Fault})");

        // The notes already on the sheet are passed as occupied boxes, so the site found does not
        // cover them.
        ProjectionSymbolSite site = ProjectionSymbolPlacement.Locate(
            reading.Lines.Select(read => read.Line).ToList(), sheet.Width, sheet.Height, sheet.Occupied);
        // Any site that is not Found is taken to be Refused and carries its own reason.
        if (site is not ProjectionSymbolSite.Found found)
            return NotDrawn(warnings, ((ProjectionSymbolSite.Refused)site).Reason);
        ProjectionSymbolBox box = found.Box;

        // The edge lines take their style and width from a line the format itself drew,
        // when there is one among the lines read.
        ISketchSegment edgeStyle = reading.Lines
            .FirstOrDefault(read => ReferenceEquals(read.Line, box.EdgeStyleFrom))?.Segment;

        // The capture stays open until this method returns, so every stroke Drawn makes, the block
        // and the naming included, is laid down at exact coordinates. It is disposed after Drawn
        // finishes, whether it returned a mark or null.
        using var precise = SketchDbCapture.AtExactCoordinates(sheet.SwApp, doc.SketchManager);

        return Drawn(sheet, box, edgeStyle, warnings);
    }

    /// <summary>
    /// Draws the frame edges the site lacks and the mark's strokes, groups the strokes into a named
    /// block, and takes everything back when a step is refused.
    /// </summary>
    private static ProjectionSymbolDrawn Drawn(SheetToMark sheet,
        ProjectionSymbolBox box, ISketchSegment edgeStyle, List<string> warnings)
    {
        IModelDoc2 doc = sheet.Doc;

        // The frame edges the site lacks come first, in the format's own line style.
        List<ISketchSegment> edges = box.MissingEdges
            .Select(edge => Edge(doc.SketchManager, edge, edgeStyle)).ToList();

        // The symbol is drawn at the height that fits the box.
        double actualH = ProjectionSymbolShape.HeightIn(box.Width, box.Height);
        var strokes = ProjectionSymbolShape.Of(sheet.Projection, box.CentreX, box.CentreY, actualH);
        List<ISketchSegment> symbol = Strokes(doc.SketchManager, strokes);
        // CreateLine and CreateCircleByRadius answer null when refused. OfType drops those nulls,
        // so a count shorter than the list means at least one stroke was refused.
        List<ISketchSegment> drawnEdges = edges.OfType<ISketchSegment>().ToList();
        List<ISketchSegment> drawnSymbol = symbol.OfType<ISketchSegment>().ToList();

        // Any refusal takes back everything that was drawn, edges included. That way a half-drawn
        // symbol never stays in the format.
        if (drawnEdges.Count != edges.Count || drawnSymbol.Count != symbol.Count)
            return TakenBack(doc, drawnEdges.Concat(drawnSymbol), warnings,
                "SolidWorks refused one of its strokes");

        ISketchBlockDefinition definition = Block(sheet, drawnSymbol, box);
        if (definition == null)
            return TakenBack(doc, drawnEdges.Concat(drawnSymbol), warnings,
                "SolidWorks did not group its strokes into a block");
        if (!Named(definition, sheet))
        {
            Unblock(doc, definition);
            // The symbol's strokes went with the block that Unblock just removed, so only the
            // joining edges are left to delete here. Passing the strokes again would try to select
            // segments that no longer exist.
            return TakenBack(doc, drawnEdges, warnings,
                "SolidWorks would not name it, so no later change of angle could find and replace it");
        }
        return new ProjectionSymbolDrawn(sheet.Projection, box);
    }

    /// <summary>One joining edge, as a plain line in the style and width of a line the format drew.</summary>
    private static ISketchSegment Edge(ISketchManager manager,
        FormatLine edge, ISketchSegment styleFrom)
    {
        // z is 0 because every stroke lies on the sheet plane.
        SketchSegment segment = manager.CreateLine(edge.X1, edge.Y1, 0, edge.X2, edge.Y2, 0);
        // The style is copied only when both the new line and a source line exist. A refused line
        // stays null so the count check in Drawn can catch it.
        if (segment != null && styleFrom != null)
        {
            segment.Style = styleFrom.Style;
            segment.Width = styleFrom.Width;
        }
        return segment;
    }

    /// <summary>Every stroke the mark is made of, in document metres.</summary>
    private static List<ISketchSegment> Strokes(
        ISketchManager manager, ProjectionSymbolStrokes strokes)
    {
        List<ISketchSegment> drawn = [];
        drawn.AddRange(strokes.Outline.Select(line =>
            manager.CreateLine(line.X1, line.Y1, 0, line.X2, line.Y2, 0)));
        drawn.AddRange(strokes.Circles.Select(circle =>
            manager.CreateCircleByRadius(circle.X, circle.Y, 0, circle.Radius)));
        foreach (FormatLine line in strokes.CentreLines)
        {
            SketchSegment segment = manager.CreateLine(line.X1, line.Y1, 0, line.X2, line.Y2, 0);
            // Centre lines take the centre line style. A refused one is still added as null, so
            // the count check can see it.
            if (segment != null) segment.Style = (int)swLineStyles_e.swLineCENTER;
            drawn.Add(segment);
        }
        return drawn;
    }

    /// <summary>
    /// Selects the symbol's strokes and groups them into a block inserted at the box centre —
    /// <c>ISketchManager.MakeSketchBlockFromSelected</c> does not select what it is given, so the
    /// strokes are selected here. Null when a stroke would not select or no block was made.
    /// </summary>
    private static ISketchBlockDefinition Block(SheetToMark sheet,
        IReadOnlyList<ISketchSegment> symbol, ProjectionSymbolBox box)
    {
        sheet.Doc.ClearSelection2(true);
        // Each Select4 appends (true), so the whole symbol ends up selected together. If even one
        // stroke fails to select, the block would be partial, so no block is made.
        if (symbol.Count(segment => segment.Select4(true, null)) != symbol.Count)
            return null;

        // Without the math utility, or a point made from it, there is no insertion point, so no
        // block is made.
        IMathUtility math = sheet.SwApp.GetMathUtility() as IMathUtility;
        MathPoint position = math?.CreatePoint(new[]
        {
            box.CentreX, box.CentreY, 0.0,
        }) as MathPoint;
        return position == null
            ? null
            : sheet.Doc.SketchManager.MakeSketchBlockFromSelected(position);
    }

    /// <summary>
    /// Names the block's instance for the angle and its feature for the angle and the sheet —
    /// two sheets must not be two features of one name. True when both names took the marker.
    /// </summary>
    private static bool Named(ISketchBlockDefinition definition, SheetToMark sheet)
    {
        ISketchBlockInstance instance = InstancesOf(definition).FirstOrDefault();
        IFeature feature = definition.GetFeature();
        // Without both an instance and a feature there is nothing to name, and the mark could not
        // be found again.
        if (instance == null || feature == null) return false;

        instance.Name = NamePrefix + sheet.Projection;
        // The sheet name can be "" (see Draw), which would leave a trailing space. With projection
        // "P" and no sheet name, "VELLAFEN projection P " trims to "VELLAFEN projection P". The sheet
        // name keeps features on different sheets from sharing one name.
        feature.Name = (NamePrefix + sheet.Projection + " " + sheet.SheetName).TrimEnd();
        // Success is judged by reading the names back, not by the assignment. A name SolidWorks
        // altered or refused without the prefix would make the mark invisible to every later pass.
        return IsVellafens(instance.Name) && IsVellafens(feature.Name);
    }

    /// <summary>
    /// Deletes the strokes this placement drew and records why the mark was not drawn.
    /// </summary>
    private static ProjectionSymbolDrawn TakenBack(IModelDoc2 doc,
        IEnumerable<ISketchSegment> segments, List<string> warnings, string reason)
    {
        doc.ClearSelection2(true);
        // EditDelete acts on whatever is selected, so it is only called when at least one segment
        // was selected. When nothing is selected, nothing is deleted.
        if (segments.Count(segment => segment.Select4(true, null)) > 0)
            doc.EditDelete();
        doc.ClearSelection2(true);
        return NotDrawn(warnings, reason);
    }

    /// <summary>Takes a block apart all the way down: its instances, then the feature the block is.</summary>
    private static void Unblock(IModelDoc2 doc, ISketchBlockDefinition definition)
    {
        foreach (ISketchBlockInstance instance in InstancesOf(definition)) Delete(doc, instance);
        IFeature feature = definition.GetFeature();
        if (feature != null) Delete(doc, feature);
        doc.ClearSelection2(true);
    }

    /// <summary>
    /// Deletes one block instance — a plain delete, leaving the definition and its other
    /// instances alone (and dimensions anchored to the mark are theirs to keep).
    /// </summary>
    private static void Delete(IModelDoc2 doc, ISketchBlockInstance instance)
    {
        doc.ClearSelection2(true);
        // Select(false) replaces the selection, so only this instance is deleted. An instance that
        // will not select is left in place.
        if (!instance.Select(false, null)) return;
        doc.Extension.DeleteSelection2(NoDeleteOptions);
    }

    private static void Delete(IModelDoc2 doc, IFeature definition)
    {
        doc.ClearSelection2(true);
        // The same holds here: only this feature is selected and deleted.
        if (!definition.Select2(false, NoMark)) return;
        doc.Extension.DeleteSelection2(NoDeleteOptions);
    }

    /// <summary>
    /// The instances of one block definition, without asking whether any of them is
    /// <i>VELLAFEN</i>'s; none when the definition reports none.
    /// </summary>
    private static IEnumerable<ISketchBlockInstance> InstancesOf(
        ISketchBlockDefinition definition) =>
        definition.GetInstances() is object[] instances
            ? instances.OfType<ISketchBlockInstance>().ToList()
            : [];

    /// <summary>
    /// Removes every <i>VELLAFEN</i> projection symbol the open format sketch carries: its
    /// instances, and any definition of <i>VELLAFEN</i>'s with no instance left to draw;
    /// <see langword="false"/> when an instance could not be removed, which the caller must not
    /// accept as done.
    /// </summary>
    /// <remarks>
    /// One name test serves the instances and the definitions alike — <see cref="Named"/> names
    /// both.
    /// </remarks>
    private static bool RemoveFromTheOpenFormat(IModelDoc2 doc)
    {
        foreach (ISketchBlockInstance instance in VellafensOnTheOpenFormat(doc)) Delete(doc, instance);
        // Only definitions with no instances left are removed. A definition whose instance still
        // stands on another sheet's format keeps drawing there.
        foreach (ISketchBlockDefinition definition in
            Definitions(doc).Where(definition => definition.GetInstanceCount() == 0))
            if (definition.GetFeature() is { } feature && IsVellafens(feature.Name))
                Delete(doc, feature);
        doc.ClearSelection2(true);
        // Removal is judged by reading the open format again, not by the delete calls, because
        // those answer nothing here. Any instance still present means "not done".
        return !VellafensOnTheOpenFormat(doc).Any();
    }

    private static IEnumerable<ISketchBlockInstance> VellafensOnTheOpenFormat(IModelDoc2 doc) =>
        (doc.SketchManager?.ActiveSketch?.GetSketchBlockInstances() is object[] all
            ? all.OfType<ISketchBlockInstance>().Where(instance => IsVellafens(instance.Name)).ToList()
            : []);

    private static IEnumerable<ISketchBlockDefinition> Definitions(IModelDoc2 doc) =>
        (doc.SketchManager?.GetSketchBlockDefinitions() is object[] raw
            ? raw.OfType<ISketchBlockDefinition>().ToList()
            : []);

    private static bool IsVellafens(string name) =>
        name?.StartsWith(NamePrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Does <paramref name="work"/> inside an edit of the sheet format, and turns an exception into
    /// a warning rather than propagating it, because a sheet without the symbol is still a drawing.
    /// </summary>
    private static ProjectionSymbolDrawn InTheOpenFormat(IModelDoc2 doc, IDrawingDoc drawing,
        List<string> warnings, Func<ProjectionSymbolDrawn> work)
    {
        // Every SolidWorks exception inside the edit becomes one warning. It never reaches the
        // build.
        try { return EditingTheFormat(doc, drawing, work); }
        catch (Exception ex)
        {
            return NotDrawn(warnings,
                $"SolidWorks faulted in the sheet format ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// Does <paramref name="work"/> while the sheet's format is open to be drawn into — entered and
    /// left in one, so the edit never outlives the work and the selection the work left is cleared on
    /// the way out, whether or not the work faulted.
    /// </summary>
    private static T EditingTheFormat<T>(IModelDoc2 doc, IDrawingDoc drawing, Func<T> work)
    {
        // Selection left over from the caller is cleared first, so the work never acts on it.
        doc.ClearSelection2(true);
        drawing.EditTemplate();
        try
        {
            return work();
        }
        finally
        {
            // Because this is in finally, the sheet is always returned to sheet editing, even when
            // the work throws. The exception still propagates to the caller after this.
            drawing.EditSheet();
            doc.ClearSelection2(true);
        }
    }

    /// <summary>Records the absence, named, and answers <see langword="null"/> — never a fault, never a duplicate attempt.</summary>
    private static ProjectionSymbolDrawn NotDrawn(List<string> warnings, string reason)
    {
        // Every not-drawn path goes through here, so each one adds exactly one warning and answers
        // null.
        warnings.Add("projection symbol: not drawn — " + reason);
        return null;
    }

    /// <summary>
    /// The SolidWorks members this class depends on, for the check against the installed interop
    /// assemblies.
    /// </summary>
    public static readonly IReadOnlyList<string> Members =
    [
        "IDrawingDoc.EditTemplate", "ISketchManager.CreateLine",
        "ISketchManager.CreateCircleByRadius", "ISketchManager.MakeSketchBlockFromSelected",
        "IModelDocExtension.DeleteSelection2", "IDrawingDoc.EditSheet",
    ];

    /// <summary>
    /// The sheet the mark is drawn on, read once up front rather than passed through as separate
    /// parameters.
    /// </summary>
    private sealed record SheetToMark(
        ISldWorks SwApp,
        IModelDoc2 Doc,
        string Projection,
        string SheetName,
        double Width,
        double Height,
        IReadOnlyList<double[]> Occupied);
}
