using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The view group: each drawing view redrawn where the reference has it.
///
/// A view SolidWorks cannot reproduce is left off the sheet and every skipped view is
/// reported.
/// </summary>
internal static class ReplicaViews
{
    private const string Phase = "views";
    /// <summary>The reference's own type <c>getType</c> reports for a detail view.</summary>
    private const string DetailType = "detail";
    /// <summary>
    /// The reference's own type <c>getType</c> reports for a section view.
    /// </summary>
    private const string SectionType = "section";
    /// <summary>
    /// The prefix that marks a standard orientation name: <c>*Изометрия</c>, <c>*Лево</c>.
    /// </summary>
    private const string StandardOrientationMark = "*";
    /// <summary>
    /// The name the element that renames the views carries.
    /// </summary>
    private const string RenameElementName = "view names";
    /// <summary>
    /// How far a view may stand from where the reference has it and still count as settled.
    /// </summary>
    private const double ViewSettledToleranceM = 0.0001;
    private const double MillimetresPerMetre = 1000.0;
    /// <summary>
    /// How close a view's scale has to be to the reference's to count as already matching.
    /// </summary>
    private const double SameScale = 1e-9;
    private const bool KeepFullOutline = false;
    private const bool NoJaggedOutline = false;
    private const bool KeepOutline = false;
    private const int DefaultShapeIntensity = 1;
    private const char SectionLetterSeparator = '-';
    private const double OnTheSheet = 0.0;
    /// <summary>
    /// Gives each drawn view the reference's name for it: <c>SetName2</c> refuses a name still
    /// taken.
    /// </summary>
    public static ReplicaElement RenameElement { get; } =
        new("views", RenameElementName, ReplicaViews.Rename);

    /// <summary>
    /// Every view on the sheet: model views first, then details, then sections; a view of any
    /// other type is reported as not replicated.
    /// </summary>
    public static IEnumerable<ReplicaElement> Elements(
        DrawingDocumentModel reference, DdmSheet sheet)
    {
        // The list is taken once so the four passes filter the same snapshot. The order is model
        // views, then details, then sections: details and sections look up their parent among
        // views already drawn.
        var views = ReplicaContext.ViewsOn(reference, sheet).ToList();

        foreach (var model in views.Where(IsModelView))
            yield return For(model, ModelView);

        foreach (var detail in views.Where(IsDetail))
            yield return For(detail, Detail);

        foreach (var section in views.Where(IsSection))
            yield return For(section, Section);

        // A view counts as other when it is neither detail nor section and has no rotation that
        // can be read from its mapping. It still gets an element, so every skipped view shows in
        // the log.
        foreach (var other in views.Where(v => !IsModelView(v) && !IsDetail(v) && !IsSection(v)))
            yield return For(other, (context, unreplicated) =>
                context.Log.Missed(PhaseOf(unreplicated), unreplicated.Name,
                    $"a {unreplicated.Type} view is not replicated"));
    }

    /// <summary>
    /// The sheet's scale, then the views already on the sheet rescaled and placed where the
    /// reference has them, leaving everything else as SolidWorks left it.
    /// </summary>
    public static IEnumerable<ReplicaElement> RescaleElements(
        DrawingDocumentModel reference, DdmSheet sheet) =>
        ReplicaContext.ViewsOn(reference, sheet)
            .Select(view => For(view, (context, drawn) => Rescale(context, drawn)))
            .Prepend(SheetScale);

    /// <summary>
    /// Drawn last of all, once the sheet has its own scale: each view is rescaled and placed,
    /// and where it still stands off the reference is reported.
    /// </summary>
    public static IEnumerable<ReplicaElement> SettleElements(
        DrawingDocumentModel reference, DdmSheet sheet) =>
        ReplicaContext.ViewsOn(reference, sheet)
            .Select(view => For(view, ReplicaViews.Settle))
            .Prepend(SheetScale);

    /// <summary>
    /// The sheet's own scale, put before the views.
    /// </summary>
    private static ReplicaElement SheetScale { get; } =
        new("sheet", "sheet scale", ReplicaSheet.Rescale);

    /// <summary>
    /// A view named for the view it stands for -- what the replay's progress line and a skip
    /// report name.
    /// </summary>
    public static ReplicaElement For(
        DdmView view, Action<ReplicaContext, DdmView> build) =>
        new(PhaseOf(view), view.Name,
            context => build(context, view));

    public static string PhaseOf(DdmView view) =>
        IsDetail(view) ? "details"
            : IsSection(view) ? "sections"
            : Phase;

    /// <summary>
    /// Puts a drawn view at the scale and sheet position the reference has it at, then anchors
    /// it.
    /// </summary>
    private static IView? Rescale(ReplicaContext context, DdmView reference)
    {
        var view = context.ViewFor(reference.Name);
        if (view == null) return null;

        Scale(view, reference);
        Place(view, reference);
        Anchor(view, reference);
        return view;
    }

    /// <summary>
    /// Rescales a view, last of all, and reports where it still stands off the reference: an
    /// anchored view by how far its model lands from the reference's, any other by its sheet
    /// position.
    /// </summary>
    private static void Settle(ReplicaContext context, DdmView reference)
    {
        var view = Rescale(context, reference);
        if (view == null) return;

        // An anchored view is judged by where its model lands and returns early, since its sheet
        // position was moved on purpose away from the reference's recorded position.
        if (IsAnchored(view, reference))
        {
            if (Unanchored(view, reference) is { } by)
                context.Log.Approximate(PhaseOf(reference), reference.Name,
                    $"its model lands ({by.Dx * MillimetresPerMetre:0.#}, " +
                    $"{by.Dy * MillimetresPerMetre:0.#}) mm from where the reference's does");
            return;
        }

        var placed = view.Position as double[];
        var where = PositionOf(reference);
        // Only the first two entries of each position are compared, each axis against the same 0.1
        // mm tolerance. No report is made when either position is unknown.
        if (placed is { Length: >= 2 } && where is not null &&
            (Math.Abs(placed[0] - where[0]) > ViewSettledToleranceM ||
             Math.Abs(placed[1] - where[1]) > ViewSettledToleranceM))
            context.Log.Approximate(PhaseOf(reference), reference.Name,
                $"settled at ({placed[0]:0.####}, {placed[1]:0.####}) where the reference has " +
                $"({where[0]:0.####}, {where[1]:0.####})");
    }

    /// <summary>
    /// Moves an anchored view by the distance that lands its model where the reference's does.
    /// </summary>
    private static void Anchor(IView view, DdmView reference)
    {
        // Only a view already turned to the reference's rotation is moved by its model's landing
        // point, since the mapping read off the reference holds only for that rotation. A view
        // still within tolerance is left where it stands.
        if (!IsAnchored(view, reference) || Unanchored(view, reference) is not var (dx, dy))
            return;

        if (view.Position is not double[] { Length: >= 2 } at) return;
        view.Position = new[] { at[0] + dx, at[1] + dy };
    }

    /// <summary>
    /// The sheet displacement that lands an anchored view where its model does, or null once
    /// it already does. <c>ModelToView</c> carries the model-to-sketch mapping the reference
    /// recorded, so the placement is read off rather than recomputed.
    /// </summary>
    private static (double Dx, double Dy)? Unanchored(IView view, DdmView reference)
    {
        // The mapping needs all 16 entries of a 4x4 transform; a shorter or missing one means no
        // anchoring, and the view keeps its sheet position.
        if (reference.ModelToView is not { Length: >= 16 } mapping) return null;
        if (ViewRegions.ModelToSheet(view).Value is not { } placed) return null;

        var by = ViewAnchor.Shift(mapping, placed);

        // A shift of 0.0001 m (0.1 mm) or less on both axes counts as landed and yields null, so
        // settling does not report or chase sub-tenth-millimetre drift.
        return Math.Abs(by.DeltaX) > ViewSettledToleranceM || Math.Abs(by.DeltaY) > ViewSettledToleranceM
            ? by
            : null;
    }

    private static bool IsDetail(DdmView view) =>
        string.Equals(view.Type, DetailType, StringComparison.OrdinalIgnoreCase);

    private static bool IsSection(DdmView view) =>
        string.Equals(view.Type, SectionType, StringComparison.OrdinalIgnoreCase);

    private static bool IsAnchored(IView view, DdmView reference)
    {
        var rotation = ReplicaOrientation.Rotation(reference.ModelToView);
        return rotation != null && ReplicaOrientation.Matches(view, rotation);
    }

    /// <summary>
    /// A view whose rotation cannot be read is left out here even when its type is a model view,
    /// and it then falls into the not-replicated pass.
    /// </summary>
    private static bool IsModelView(DdmView view) =>
        !IsDetail(view) &&
        !string.Equals(view.Type, SectionType, StringComparison.OrdinalIgnoreCase) &&
        ReplicaOrientation.Rotation(view.ModelToView) is not null;

    /// <summary>
    /// PositionM is preferred; Xform is used only when it has at least two entries, and only those
    /// first two are read as the sheet point.
    /// </summary>
    private static double[]? PositionOf(DdmView view) =>
        view.PositionM is { Length: >= 2 } at ? at
        : view.Xform is { Length: >= 2 } moved ? moved
        : null;

    private static void ModelView(ReplicaContext context, DdmView reference)
    {
        switch (context.ModelOf(reference))
        {
            case ReplicaViewModel.Drawn drawn:
                ModelView(context, reference, drawn);
                break;
            case ReplicaViewModel.Unresolved unresolved:
                context.Log.Missed(Phase, reference.Name,
                    $"it draws '{unresolved.File}', which {unresolved.Why}; " +
                    "it is not drawn from another model");
                break;
        }
    }

    private static void ModelView(
        ReplicaContext context, DdmView reference, ReplicaViewModel.Drawn model)
    {
        var rotation = ReplicaOrientation.Rotation(reference.ModelToView);
        // With no recorded position the view is created at the sheet's centre, for example (0.21,
        // 0.1485) on a 0.42 by 0.297 m sheet.
        var position = PositionOf(reference)
                       ?? new[] { context.SheetWidthM / 2.0, context.SheetHeightM / 2.0 };

        IView? view = null;
        var route = "";
        var warnings = new List<string>();

        // A flat pattern is asked for first; when it gives no view, a standard orientation
        // and then the reference's own orientation are tried.
        if (reference.IsFlatPattern == true)
        {
            view = ReplicaOrientation.FlatPattern(
                context.Sw, context.Doc, context.Drawing, model.Doc, model.Path,
                reference.ReferencedConfiguration,
                Vellafen.Drawings.Reference.Ddm.DdmBendNotes
                    .ShownOn(context.Reference, reference.Sheet, reference.Name) != false,
                rotation, position[0], position[1], warnings);
            route = "a flat pattern turned to the reference's rotation";
        }

        // Only names starting with "*" are tried as standard orientations. A flat pattern that
        // produced a view skips this and the custom route below.
        if (view == null &&
            reference.OrientationName is { } named &&
            named.StartsWith(StandardOrientationMark, StringComparison.Ordinal))
        {
            view = ReplicaOrientation.Standard(
                context.Drawing, model.Path, named, rotation, position[0], position[1]);
            route = $"{named} turned to the reference's rotation";
        }

        // The custom orientation needs the model document open; without it only the flat and
        // standard routes can succeed.
        if (view == null && model.Doc != null)
        {
            view = ReplicaOrientation.Custom(
                context.Sw, model.Doc, context.Doc, model.Path,
                rotation, position[0], position[1], warnings);
            route = "the reference's own orientation";
        }

        if (view == null)
        {
            context.Log.Missed(Phase, reference.Name,
                $"no view of '{reference.OrientationName}' could take the reference's orientation" +
                (warnings.Count == 0 ? "" : ": " + string.Join("; ", warnings)));
            return;
        }

        // Configuration, explode state and bodies are set before scale and display, then position
        // and anchoring come last. Anchoring reads where the model lands, so it has to follow
        // every change that can move the model inside the view.
        var showsAnotherConfiguration = Configuration(view, reference);
        var placement = Exploded(view, reference);
        var bodies = ReplicaViewBodies.Show(context, view, reference);

        Scale(view, reference);
        var display = Display(view, reference);
        Measure(view, reference);

        Place(view, reference);
        Anchor(view, reference);
        var hidden = Hide(view, reference);
        // The view is registered only once it is fully placed. Details, sections and Rename find
        // it under the reference name.
        context.Views[reference.Name] = view;

        var detail = $"{route}{ShownExploded(reference, placement)}, " +
                     $"scale {reference.ScaleDecimal:0.####}, {Shown(reference)}{hidden}" +
                     OfAnotherModel(context, model);
        // A flat pattern SolidWorks would not make is reported as the plain view it became.
        var flatWarning =
            reference.IsFlatPattern == true && !Execution.FlatConfigurations.IsAFlatPatternView(view)
                ? "drawn as a view of '" + view.ReferencedConfiguration + "', not as a flat pattern: " +
                  string.Join("; ", warnings.DefaultIfEmpty(
                      "SolidWorks made no flat pattern of this part in the reference's rotation"))
                : display;
        Report(context, Phase, reference.Name, detail, bodies,
            flatWarning, showsAnotherConfiguration, placement);
    }

    private static string? ShownExploded(DdmView reference, string? fault) =>
        reference.Exploded == true && fault == null ? ", exploded" : "";

    private static string OfAnotherModel(ReplicaContext context, ReplicaViewModel.Drawn model) =>
        string.Equals(model.Path, context.ModelPath, StringComparison.OrdinalIgnoreCase)
            ? ""
            : $", of '{Path.GetFileName(model.Path)}'";

    private static void Report(ReplicaContext context, string phase, string name,
        string detail, ReplicaBodies bodies, params string?[] faults)
    {
        context.Log.Outcome(phase, name, detail + bodies.Detail,
            faults.Append(bodies.Fault).OfType<string>().ToList());

        if (bodies.Unverified is { } unverified)
            context.Log.Note(phase, name, unverified);
    }

    private static void Detail(ReplicaContext context, DdmView reference)
    {
        var parent = context.ReferenceViews.FirstOrDefault(
            v => string.Equals(v.Name, reference.BaseViewName, StringComparison.OrdinalIgnoreCase));
        var label = LabelOf(reference);

        // A detail needs its parent drawn, the parent's recorded circle with a centre of at least
        // two numbers and a radius, and a label; otherwise nothing is sketched.
        if (context.ViewFor(reference.BaseViewName) is not { } parentView
            || parent?.Detail is not { } circle
            || circle.CenterView is not { Length: >= 2 } centre
            || circle.RadiusView is not { } radius
            || label == null)
        {
            context.Log.Missed("details", reference.Name,
                $"its parent '{reference.BaseViewName}' or its circle is not available");
            return;
        }

        var warnings = new List<string>();
        var parentName = parentView.GetName2();

        IView? detail = null;
        // The parent must be active while the circle is sketched and the detail is created; the
        // scope is disposed on every path, including the early returns.
        using (var scope = ActiveViewScope.Activate(context.Drawing, parentName, warnings))
        {
            if (!scope.Activated)
            {
                context.Log.Missed("details", reference.Name,
                    $"'{parentName}' could not be activated: {string.Join("; ", warnings)}");
                return;
            }

            // The region is sketched on the parent and selected directly; a sketch left behind
            // by a detail that was not made is removed again.
            var region = ViewRegions.SketchAndSelect(context.Sw, context.Doc, "replica",
                DetailRegion(parentView, parentName, centre, radius));
            try
            {
                if (region.Failure is { } failure)
                {
                    context.Log.Missed("details", reference.Name, failure);
                    return;
                }

                // Without a recorded position the detail is placed at the circle's own centre.
                var where = PositionOf(reference) ?? centre;
                // The decimal scale becomes a ratio for CreateDetailViewAt4, and a missing scale
                // counts as 1.0.
                var numbers = Execution.SheetGeometry.ToRatio(reference.ScaleDecimal ?? 1.0);
                detail = context.Drawing.CreateDetailViewAt4(where[0], where[1], 0, 0,
                    numbers.Item1, numbers.Item2, label, 1,
                    false, false, false, DefaultShapeIntensity) as IView;
            }
            finally
            {
                // When no detail came of the region, its circle sketch is removed so it does not
                // stay on the parent. This happens on failure and on exception alike.
                if (detail == null)
                    DrawingViewStage.RemoveOrphanSketch(context.Doc,
                        region.Circle,
                        $"detail '{label}'", warnings);
            }
        }

        if (detail == null)
        {
            context.Log.Missed("details", reference.Name,
                string.Join("; ", new[] { "CreateDetailViewAt4 returned no view" }.Concat(warnings)));
            return;
        }

        var bodies = ReplicaViewBodies.Show(context, detail, reference);
        var display = Display(detail, reference);
        Measure(detail, reference);
        // A detail is neither rescaled nor anchored here; its scale was passed at creation.
        Place(detail, reference);
        Hide(detail, reference);
        context.Views[reference.Name] = detail;

        // The circle as SolidWorks put it on the parent.
        var landed = parentView.GetDetailCircleInfo2() as double[];
        var decoded = Vellafen.Drawings.Reference.Ddm.DetailCircles.Decode(landed);
        var landing = decoded == null
            ? "unreadable"
            : $"({decoded.Value.CentreX:0.####}, {decoded.Value.CentreY:0.####}) " +
              $"r={decoded.Value.RadiusView:0.####} vs reference " +
              $"({centre[0]:0.####}, {centre[1]:0.####}) r={radius:0.####}";
        Report(context, "details", reference.Name,
            $"{label} off '{reference.BaseViewName}' at scale {reference.ScaleDecimal:0.####}, " +
            $"{Shown(reference)}; circle read back {landing}",
            bodies, display);
    }

    /// <summary>
    /// A section view, cut along the cutting line the reference records on its parent and
    /// placed where the reference has it.
    /// </summary>
    private static void Section(ReplicaContext context, DdmView reference)
    {
        var letter = SectionLetterOf(reference);
        var cutting = context.Reference.Views.FirstOrDefault(
                v => string.Equals(v.Name, reference.BaseViewName, StringComparison.OrdinalIgnoreCase))
            ?.SectionLines
            .FirstOrDefault(line => string.Equals(line.Label, letter, StringComparison.OrdinalIgnoreCase))
            ?.LineM;

        if (context.ViewFor(reference.BaseViewName) is not { } parentView
            || cutting is not { Length: >= 4 }
            || letter == null
            || ReplicaOrientation.Rotation(reference.ModelToView) is not { } rotation)
        {
            context.Log.Missed("sections", reference.Name,
                $"its parent '{reference.BaseViewName}' or its cutting line is not available");
            return;
        }

        // Without a recorded position the section is placed at the cutting line's start point.
        var at = PositionOf(reference) ?? new[] { cutting[0], cutting[1] };
        var warnings = new List<string>();

        // Both directions of the cut are tried: whichever section lands in the reference's
        // rotation is kept, and the other is deleted.
        var first = Cut(context, parentView, cutting, letter, at, LookingOneWay, warnings);
        // Direction 1 is cut first. If it does not land in the reference's rotation, direction 5
        // is tried; whichever matches is kept and the other is deleted.
        var oriented = first is not null && ReplicaOrientation.Matches(first, rotation)
            ? first
            : null;
        if (oriented == null)
        {
            var second = Cut(context, parentView, cutting, letter, at, LookingTheOtherWay, warnings);
            if (second is not null && ReplicaOrientation.Matches(second, rotation))
            {
                if (first is not null) ReplicaOrientation.Delete(context.Drawing, first);
                oriented = second;
            }
            else if (second is not null)
            {
                ReplicaOrientation.Delete(context.Drawing, second);
            }
        }

        // When neither matches, the first cut is kept if there is one, and the report flags that
        // it stands at the reference's position.
        var section = oriented ?? first;
        if (section == null)
        {
            context.Log.Missed("sections", reference.Name,
                "no section was cut along the reference's cutting line: " +
                string.Join("; ", warnings.Distinct()));
            return;
        }

        var bodies = ReplicaViewBodies.Show(context, section, reference);
        Scale(section, reference);
        var display = Display(section, reference);
        Measure(section, reference);
        Place(section, reference);
        Hide(section, reference);
        context.Views[reference.Name] = section;

        var mirrored = oriented == null
            ? "neither direction of the cut turns the section the way the reference's does, " +
              "so it stands at the reference's position rather than where its model would land"
            : null;
        Report(context, "sections", reference.Name,
            $"{letter}-{letter} cut along the reference's line on '{reference.BaseViewName}', " +
            Shown(reference),
            bodies, mirrored, display);
    }

    /// <summary>
    /// One cut of the section along the line, in the given direction, made with the parent
    /// active.
    /// </summary>
    private static IView? Cut(ReplicaContext context, IView parent, double[] line, string letter,
        double[] at, int direction, List<string> warnings)
    {
        using var scope = ActiveViewScope.Activate(context.Drawing, parent.GetName2(), warnings);
        if (!scope.Activated)
        {
            warnings.Add($"'{parent.GetName2()}' could not be activated");
            return null;
        }

        // The cutting line is recorded in sheet coordinates and is mapped into the parent's sketch
        // before cutting.
        var (fromX, fromY) = InParentSketch(parent, [line[0], line[1]]);
        var (toX, toY) = InParentSketch(parent, [line[2], line[3]]);

        var cut = SectionViewCutter.Cut(context.Sw, context.Doc, context.Drawing,
            [fromX, fromY, toX, toY], at, letter, direction,
            $"section '{letter}'", warnings);
        // Failure is read only when no section came back, and it is taken to be set then.
        if (cut.Section == null) warnings.Add(cut.Failure!);
        return cut.Section;
    }

    /// <summary>The letter from the reference's own label, whatever else the row says.</summary>
    private static string? SectionLetterOf(DdmView reference) =>
        LabelOf(reference)?.Split(SectionLetterSeparator, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();

    private static ViewRegion DetailRegion(
        IView parent, string parentName, double[] centre, double radius)
    {
        var (centreX, centreY) = InParentSketch(parent, centre);
        // The radius is measured again after mapping a point one radius to the right of the
        // centre. Any scaling between sheet and sketch then carries into the sketch radius: a 0.01
        // m sheet radius in a view at 2:1 becomes 0.005.
        var (edgeX, edgeY) = InParentSketch(parent, [centre[0] + radius, centre[1]]);
        return new ViewRegion(
            parent, parentName, centreX, centreY,
            Math.Sqrt((edgeX - centreX) * (edgeX - centreX) +
                      (edgeY - centreY) * (edgeY - centreY)),
            "the reference's detail circle");
    }

    /// <summary>
    /// A sheet point translated into a view's own sketch frame.
    /// </summary>
    private static (double X, double Y) InParentSketch(IView parent, double[] sheetPoint) =>
        Vellafen.Drawings.Reference.Ddm.SketchGeometry.InSketch(
            parent.GetSketch() as ISketch ?? throw new InvalidOperationException(
                $"'{parent.GetName2()}' has no sketch"),
            [sheetPoint[0], sheetPoint[1], 0.0]);

    /// <summary>
    /// Hides in a drawn view the components the reference hides, and says how many of them
    /// were hidden.
    /// </summary>
    private static string? Hide(IView view, DdmView reference)
    {
        // With nothing hidden the result is empty, so the report gains no text.
        if (reference.HiddenComponents.Count == 0) return "";
        var done = DrawingViewVisibility.Hide(view, reference.HiddenComponents);
        return $", {done} of {reference.HiddenComponents.Count} hidden component(s) hidden";
    }

    /// <summary>
    /// The reference's own label for a view: the last word before any parenthesis in its
    /// name -- "Детальный А (A)" and "Detail B (B)" carry the labels "А" and "B".
    /// </summary>
    private static string? LabelOf(DdmView reference)
    {
        // A "(" at index 0 is not treated as a suffix; the whole name is then searched.
        var parenthesis = reference.Name.IndexOf('(');
        var getName2 = parenthesis > 0
            ? reference.Name[..parenthesis]
            : reference.Name;

        // The label is the last space-separated word, for example "Detail B (B)" gives "B". A name
        // that is blank before the parenthesis gives null.
        return getName2.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() is
            { Length: > 0 } label
            ? label
            : null;
    }

    /// <summary>
    /// Shows the configuration the reference shows in this view, and reports
    /// when the view keeps another.
    /// </summary>
    private static string? Configuration(IView view, DdmView reference)
    {
        if (reference.ReferencedConfiguration is not { Length: > 0 } wanted
            || string.Equals(view.ReferencedConfiguration, wanted, StringComparison.Ordinal))
            return null;

        view.ReferencedConfiguration = wanted;

        // The configuration is read back after writing, because SolidWorks may keep another one.
        var shown = view.ReferencedConfiguration;
        return string.Equals(shown, wanted, StringComparison.Ordinal)
            ? null
            : $"it shows configuration '{shown}' where the reference shows '{wanted}'";
    }

    /// <summary>
    /// Shows an assembly view exploded when the reference holds it exploded, and says when
    /// SolidWorks will not.
    /// </summary>
    private static string? Exploded(IView view, DdmView reference)
    {
        if (reference.Exploded != true) return null;

        var shown = ExplodedViews.Show(view);
        return shown.Showing switch
        {
            ExplodedShowing.Shown => null,
            ExplodedShowing.ReadsAssembled => ReadsAssembled,
            ExplodedShowing.Unread => ExplodeUnread + $" ({shown.Fault})",
            _ => shown.Fault is { } fault
                ? $"{ShownAssembled} ({fault})"
                : ShownAssembled,
        };
    }

    /// <summary>
    /// Reported when SolidWorks leaves a view assembled that the reference shows exploded.
    /// </summary>
    private const string ShownAssembled =
        "SolidWorks would not show it exploded, so it stands assembled where the reference shows it exploded";

    /// <summary>
    /// Reported when a view reads back assembled after being shown exploded.
    /// </summary>
    private const string ReadsAssembled =
        "it reads back assembled once shown exploded, where the reference shows it exploded";

    /// <summary>
    /// A view whose state could not be read back for any other reason.
    /// </summary>
    private const string ExplodeUnread =
        "whether it shows exploded could not be read back";

    /// <summary>
    /// Reported when the reference recorded no reading of whether the view shows edges when
    /// shaded.
    /// </summary>
    internal const string EdgesUnread =
        "whether it shows edges when shaded was not read when the reference was learned, " +
        "so it is shaded without them";

    private const int LookingOneWay = 1;

    private const int LookingTheOtherWay = 5;

    /// <summary>
    /// Reported when the reference recorded no display mode for the view.
    /// </summary>
    internal const string DisplayUnread =
        "its display mode was not read when the reference was learned";

    /// <summary>
    /// Makes the view show the display mode the reference has it in.
    /// </summary>
    internal static string? Display(IView view, DdmView reference)
    {
        if (reference.DisplayMode is not { } mode)
            return DisplayUnread;

        var shown = ViewDisplayModes.Shown(mode, reference.EdgesInShadedMode);
        // The mode is written under the name ViewDisplayModes gives it, or as stored when it
        // gives none.
        var fault = DrawingViewPresentationOps.SetDisplayMode(view, shown ?? mode);

        if (fault != null)
            return fault;

        // When display name lookup fails, the stored mode is written and the edges-unread note is
        // returned in place of success.
        return shown == null ? EdgesUnread : null;
    }

    /// <summary>
    /// What the reference shows in this view, in the words SolidWorks writes.
    /// </summary>
    private static string? Shown(DdmView reference) =>
        ViewDisplayModes.Shown(reference.DisplayMode, reference.EdgesInShadedMode)
            ?? reference.DisplayMode;

    /// <summary>
    /// Puts the view on the sheet's scale when the reference does, otherwise at the reference's
    /// own scale unless it already stands at it.
    /// </summary>
    private static void Scale(IView view, DdmView reference)
    {
        if (reference.UseSheetScale == true)
        {
            if (view.UseSheetScale != 1)
                view.UseSheetScale = 1;
            return;
        }

        // A missing, zero or negative scale leaves the view's scale untouched.
        if (reference.ScaleDecimal is not { } scale || scale <= 0)
            return;

        // The view is left alone only when it is off the sheet scale and within 1e-9 of the wanted
        // scale. A view on the sheet scale is always moved to its own ratio.
        if (view.UseSheetScale != 1 && Math.Abs(view.ScaleDecimal - scale) <= SameScale)
            return;

        view.UseSheetScale = 0;
        var (numerator, denominator) = Execution.SheetGeometry.ToRatio(scale);
        view.ScaleRatio = new double[] { numerator, denominator };
    }

    /// <summary>
    /// The view's own flag on whether its dimensions project onto the parent,
    /// when the reference recorded one.
    /// </summary>
    private static void Measure(IView view, DdmView reference)
    {
        if (reference.ProjectedDimensions is not { } wanted)
            return;

        if (view.ProjectedDimensions != wanted)
            view.ProjectedDimensions = wanted;
    }

    private static void Place(IView view, DdmView reference)
    {
        var at = PositionOf(reference);
        // Without a recorded position the view stays where creation put it.
        if (at is not null)
            view.Position = new[] { at[0], at[1] };
    }

    /// <summary>
    /// Puts each drawn view's reference name on it, details aside. SetName2 refuses a name
    /// still taken, so every view is first given a unique temporary name.
    /// </summary>
    private static void Rename(ReplicaContext context)
    {
        // Details stay out of the rename, so a detail keeps the name SolidWorks gave it. First
        // throws if a drawn view's key names no reference view; every key is put into Views under
        // a reference view's own name.
        var renames = context.Views
            .Select(pair => (
                Reference: context.Reference.Views.First(v => v.Name == pair.Key),
                View: pair.Value))
            .Where(pair => !IsDetail(pair.Reference))
            .ToList();

        // Every view is first moved to a throwaway unique name, because SetName2 refuses a name
        // still taken by another view. Renaming straight to the reference names would fail
        // whenever two drawn views hold each other's names, for example "Drawing View1" and
        // "Drawing View2" swapped.
        foreach (var (_, view) in renames)
            view.SetName2(Guid.NewGuid().ToString("N"));

        // Only this second pass gives the reference names; a view that refuses its name keeps the
        // temporary one and is reported with the name it now carries.
        foreach (var (reference, view) in renames)
            if (!view.SetName2(reference.Name))
                context.Log.Approximate(PhaseOf(reference), reference.Name,
                    $"kept the name '{view.GetName2()}'");
    }
}
