using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// Inserts the table-shaped content into a drawing: a BOM, and the item
/// balloons onto its components. These are the only insertions that need a
/// live selection, so they activate their host view before each call. Every
/// failure is a warning: the page and its structure are already committed.
internal static class BomInserter
{
    /// One planned view's LIVE wrapper plus its plan metadata — the join the
    /// two placement jobs both read: the BOM anchors on the view the plan
    /// named, and a reference-only view is only a fallback balloon host.
    /// A value so equality and formatting come for free.
    private sealed record HostView(string Id, IView View, bool ReferenceOnly);

    /// The one BOM this run inserted: its live table annotation, row count and
    /// name, plus its box as read back after seating — the box is an obstacle
    /// the balloon rings keep clear of, the name is what balloons link their
    /// text to.
    private sealed record BomInsertion(
        IBomTableAnnotation Annotation, int Rows, string? Name, double[]? Box);

    /// One view's live geometry, read once for the balloon round: per
    /// component, how a balloon can attach (face or edge) and the entity it
    /// attaches to. An entry exists only when the component has at least one
    /// visible face or edge.
    private sealed record ViewExposure(
        HostView View,
        IReadOnlyDictionary<string, BalloonHostAssignment.Attachment> AttachmentByComponent,
        IReadOnlyDictionary<string, IEntity> Entities);

    /// Everything the balloon round reads back from the inserted table: the
    /// target filter derived from the table's own model paths (null when none
    /// were read) plus the per-row item numbers.
    private sealed record BomRows(
        BomBalloonTargetFilter? Filter, IReadOnlyList<BomItem> Items)
    {
        public static readonly BomRows None =
            new(null, Array.Empty<BomItem>());
    }

    /// One view's balloons and the ring host they are packed around.
    private sealed record RingHost(
        IReadOnlyList<IAnnotation> Annotations, BalloonRing.Host Host);

    public static BomInsertOutcome Insert(
        IModelDoc2 drawingModelDoc, IDrawingDoc drawing, DrawingPlan plan,
        IReadOnlyDictionary<string, IView> viewsByPlannedId, double sheetW, double sheetH,
        WrapperResolver resolver, List<string> warnings, List<string> created,
        TableRoom? room = null,
        Action<PipelineStep>? onStep = null
    )
    {
        var budget = room ?? TableRoom.Open;
        // With neither job planned, nothing touches the drawing and no warning is added.
        if (plan.Bom == null && plan.Balloons == null) return BomInsertOutcome.Nothing;

        // Views are read once here. Both the BOM host and the balloon round depend on this
        // ordering, with primary views first.
        var views = ReadViews(plan, viewsByPlannedId);
        if (views.Count == 0)
        {
            warnings.Add("BOM/balloons planned but no host view was created — skipped");
            return BomInsertOutcome.Nothing;
        }

        // Setup line only when the BOM job will actually run.
        BomInsertion? bom = null;
        if (plan.Bom != null)
        {
            onStep?.Invoke(new PipelineStep.InsertingBom());
            bom = InsertBomTable(
                BomTableHost(views, plan.Balloons?.TargetViewId), plan.Bom, sheetW, sheetH, resolver,
                warnings, created, budget);
        }
        // The BOM outcome is not returned on its own: with no balloon plan, the result is Nothing
        // even when a table went in. The table is reported only through `created` and `warnings`.
        if (plan.Balloons == null) return BomInsertOutcome.Nothing;

        // Rows are read even when no BOM was inserted, or its insert failed. BomRows.None then
        // gives no filter, and balloons go on every visible component.
        var bomRows = ReadBomRows(bom, warnings);
        // Announced before the per-view reading, the slowest part of the job.
        onStep?.Invoke(new PipelineStep.BallooningViews());
        var items = PlaceBalloons(
            drawingModelDoc, drawing, views, plan.Balloons, bom, bomRows, sheetW, sheetH, resolver,
            warnings, created, budget.Obstacles, onStep);
        return new BomInsertOutcome(items, bomRows.Items);
    }

    /// The planned views joined to the live views. Ordered main-views-first,
    /// then reference-only views, each by planned id ignoring case —
    /// deterministic, so "the first view", the BOM host and the component
    /// read order are all stable across identical runs.
    private static List<HostView> ReadViews(
        DrawingPlan plan, IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        // Every planned view id that stands for a reference-only view.
        var referenceOnly = plan.Sheets
            .SelectMany(sheet => sheet.Views)
            .Where(spec => spec.ReferenceOnly && spec.Id != null)
            .Select(spec => spec.Id!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return viewsByPlannedId
            .Select(pair => new HostView(pair.Key, pair.Value, referenceOnly.Contains(pair.Key)))
            .OrderBy(view => view.ReferenceOnly)
            .ThenBy(view => view.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// Which live view carries the BOM table when the plan named its target
    /// view; the first view otherwise, and whenever the named view was not
    /// created.
    private static IView BomTableHost(
        IReadOnlyList<HostView> views, string? plannedTargetId)
        => views.FirstOrDefault(view =>
             string.Equals(view.Id, plannedTargetId, StringComparison.OrdinalIgnoreCase))?.View
           ?? views[0].View;

    private static BomInsertion? InsertBomTable(
        IView view, BomTablePlan recipe, double sheetW, double sheetH, WrapperResolver resolver,
        List<string> warnings, List<string> created, TableRoom room)
    {
        var resolution = resolver.ResolveByName("InsertBomTable");
        if (!resolution.Supported)
        {
            warnings.Add("BOM planned but skipped: " + resolution.SkipReason);
            return null;
        }
        if (resolution.Caveat != null) warnings.Add(resolution.Caveat);

        try
        {
            var anchorType = SheetLayoutPolicy.ParseTableAnchor(recipe.AnchorType);
            // The planned corner, in sheet metres.
            var corner = PlannedCorner(recipe, sheetW, sheetH);
            var (x, y) = SheetGeometry.ToSheetMetres(corner, sheetW, sheetH);

            IBomTableAnnotation? InsertTable(bool anchored) =>
                BomTableWriter.Insert(
                    view, anchored, x, y, anchorType,
                    recipe.Configuration, BomTableShape.ForPlan(recipe));

            // Anchored to the planned table anchor when asked; a sheet format
            // that defines no such anchor makes the insert come back null, and
            // the table is then inserted free at the planned corner instead.
            var table = InsertTable(recipe.Anchored);
            // A retry happens only when anchoring was asked for. A null from a free insert is
            // final and falls through to the warning below.
            if (table is null && recipe.Anchored)
            {
                warnings.Add(
                    $"BOM: this sheet format defines no {anchorType} table anchor, so the " +
                    $"table was placed at the corner of the drawable area instead");
                table = InsertTable(false);
            }

            // Beyond null, this also rejects a table that does not implement ITableAnnotation,
            // which seating and row counts need.
            if (table is not ITableAnnotation annotation)
            {
                warnings.Add("BOM: InsertBomTable4 returned null — not inserted");
                return null;
            }

            // The table's name is the handle the balloons link their text to.
            // Not fatal: the table itself is still valid.
            var name = BomTableReader.Name(table);
            var linked = BomTableWriter.LinkBalloons(view, name);
            // An empty name is not a failure worth a warning. Balloons then have nothing to link
            // to, and LinkViewToBom skips every view.
            if (name.Length > 0 && !linked.ValueOr(false))
                warnings.Add($"BOM inserted but view could not link balloon text to '{name}' ({linked.WhyFalse()})");

            // Conform the columns to what the planner decided; every fault is
            // reported as a warning. Not fatal: the rest is committed.
            warnings.AddRange(BomColumnConformer
                .Conform(table, BomColumnWant.Of(recipe.Columns, recipe.Form), warnings)
                .Select(fault => $"BOM: {fault}"));

            // The table seated on the sheet; its box is read back.
            var seatedAt = SeatAsPlanned(annotation, recipe, new[] { x, y }, anchorType, sheetW, sheetH,
                room, warnings);

            // Both counts stay 0 if the read throws. The table is then reported with no items, and
            // the coverage check later sees no listed items.
            int rows = 0, columns = 0;
            try { rows = annotation.RowCount; columns = annotation.ColumnCount; }
            catch (COMException ex) { warnings.Add($"BOM inserted but its row/column count could not be read: {ex.Message}"); }
            created.Add(
                $"bom: {recipe.BomType} table — {BomTableRows.ItemCount(rows)} item(s), {columns} column(s)"
                + (recipe.Anchored ? $", anchored {anchorType}" : ""));
            // ListsNoItems works from the raw row count, so a header-only table is flagged here
            // rather than treated as an error.
            if (BomTableRows.ListsNoItems(rows))
                warnings.Add("BOM inserted but lists no items — components may be suppressed or excluded from BOM in the active configuration");
            return new BomInsertion(table, rows, name, seatedAt);
        }
        catch (Exception ex)
        {
            warnings.Add($"BOM insertion failed: {ex.Message}");
            return null;
        }
    }

    /// The planned corner, falling back to the default BOM corner for a plan
    /// that carries none.
    private static double[] PlannedCorner(BomTablePlan recipe, double sheetW, double sheetH)
    {
        var normalized = recipe.NormalizedPosition;
        return normalized is { Length: >= 2 } ? normalized : SheetLayoutPolicy.BomCornerOf(sheetW, sheetH);
    }

    /// Seats the table on the sheet: a free table with a planned size is drawn
    /// at that size and fitted at its corner; an anchored table, or one with no
    /// planned size, is kept on the sheet as inserted. Returns the table's box
    /// as read back.
    private static double[] SeatAsPlanned(
        ITableAnnotation table, BomTablePlan recipe, double[] anchor,
        swBOMConfigurationAnchorType_e anchorType, double sheetW, double sheetH,
        TableRoom room, List<string> warnings)
    {
        // An anchored table is kept on the sheet as inserted.
        if (recipe.Size is { } size && recipe.Anchored)
            return SheetTablePlacement.KeepOnSheet(
                table, "BOM", recipe.Anchored, anchor, sheetW, sheetH, anchorType, room, warnings);

        // A free table with a planned size: drawn at that size, then fitted at
        // its corner.
        if (recipe.Size is { } freeSize)
        {
            // The size is applied before fitting, so the fit uses the drawn box rather than the
            // inserted one.
            TableSizeWriter.ApplyAsDrawnOn(table, "BOM", freeSize, warnings);
            return SheetTablePlacement.FitCornerAt(
                table, "BOM", TableAnchors.NameOf(anchorType), anchor, sheetW, sheetH, room,
                warnings);
        }
        return SheetTablePlacement.KeepOnSheet(
            table, "BOM", recipe.Anchored, anchor, sheetW, sheetH, anchorType, room, warnings);
    }

    private static IReadOnlySet<string> PlaceBalloons(
        IModelDoc2 doc, IDrawingDoc drawing, IReadOnlyList<HostView> views,
        BalloonPlan recipe, BomInsertion? bom, BomRows rows, double sheetW, double sheetH,
        WrapperResolver resolver, List<string> warnings, List<string> created,
        IReadOnlyList<double[]> keepOuts,
        Action<PipelineStep>? onStep)
    {
        // Views are compared ignoring case, matching how planned ids are compared everywhere in
        // this class.
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resolution = resolver.ResolveByName("ItemBalloon");
        if (!resolution.Supported)
        {
            warnings.Add("balloons planned but skipped: " + resolution.SkipReason);
            return hosts.ToReadOnlySet();
        }
        if (resolution.Caveat != null) warnings.Add(resolution.Caveat);

        try
        {
            var bomFilter = rows.Filter;

            // All live probes are done before any balloon is inserted.
            if (onStep is not null)
                onStep(new PipelineStep.FindingBalloonAttachments(bomFilter is { IsEmpty: false } ? bomFilter.Count : null));
            // Every visibility query finishes before the first balloon goes in, so inserted
            // balloons never affect what the probes see.
            var exposure = ReadComponentExposure(views, bom, bomFilter, warnings, onStep);

            // One host per distinct component across ALL views: parts appear
            // in several views, and a second balloon on the same part would
            // duplicate the BOM item; among candidate views the host-selection
            // policy decides, honouring the plan's target view.
            var hostByKey = BalloonHostAssignment.Assign(
                exposure.Select(entry => new BalloonHostAssignment.ViewVisibility(
                    entry.View.Id, entry.View.ReferenceOnly, entry.AttachmentByComponent)).ToList(),
                exposure.SelectMany(entry => entry.AttachmentByComponent.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                recipe.TargetViewId);
            // The item numbers already ballooned this round, across ALL views:
            // two components can share one BOM row when their configuration
            // widths differ ("Run A:(Gasket-18.0_Width)" vs "(Gasket-12.0_Width)"
            // both fold to one "Run A/Gasket" row), and each would otherwise
            // mint its own duplicate ball — the second is removed below.
            var placedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int unreadableItemNumbers = 0;
            // The balloons placed per host view, spaced together once every
            // view has been walked, so one view's balloons are mutual
            // obstacles.
            var hosted = new List<(HostView View, IReadOnlyList<INote> Balloons)>();
            foreach (var entry in exposure)
            {
                // Keys are sorted so the order of insertion, and therefore which duplicate
                // survives, is the same on identical runs.
                var forThisView = hostByKey
                    .Where(pair => string.Equals(pair.Value, entry.View.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair.Key)
                    .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (forThisView.Count == 0) continue;
                onStep?.Invoke(new PipelineStep.PlacingBalloons(entry.View.Id, forThisView.Count));

                var balloons = new List<INote>();
                foreach (var key in forThisView)
                {
                    // A key can be assigned to this view without an entity here. It is then
                    // skipped and shows up as an uncovered item.
                    if (!entry.Entities.TryGetValue(key, out var entity)) continue;
                    var note = InsertItemBalloon(doc, drawing, entry.View, entity, recipe, warnings);
                    if (note == null) continue;
                    // The balloon's item number is its BOM link — without one
                    // a duplicate cannot be told from the original — so an
                    // unreadable link is counted for the coverage warning. A
                    // repeated number is a second component of one BOM row.
                    string? number = ReadBalloonItemNumber(note);
                    // An unreadable number is only counted, never treated as a duplicate, so such
                    // a balloon is always kept. When two components fold to one BOM row, the one
                    // met first in view order and then key order keeps its balloon.
                    if (number == null) { unreadableItemNumbers++; }
                    else if (!placedItems.Add(number))
                    {
                        // The later balloon is removed, not skipped, because it already exists on
                        // the sheet. If removal fails, a warning is added and the balloon stays,
                        // but it is still left out of the ring spacing.
                        DeleteBalloon(doc, note, warnings);
                        continue;
                    }
                    balloons.Add(note);
                }
                // A view whose balloons all failed or were removed is not reported as a host and
                // gets no ring.
                if (balloons.Count == 0) continue;
                hosts.Add(entry.View.Id);
                hosted.Add((entry.View, balloons));
                created.Add($"balloons: {balloons.Count} on {DrawingViewNames.OrPlaceholder(entry.View.View)}");
            }

            // Spacing runs after every view is walked, because obstacles and the shared diameter
            // need the whole run's balloons.
            SpaceBalloonsClearOfEachOther(hosted, views, bom, keepOuts, sheetW, sheetH, recipe.Layout, warnings);

            // Coverage: how many of the BOM's listed items actually received a
            // balloon. A BOM that lists no items has nothing to report.
            var coverageWarning = BalloonCoverageWarning(
                BomTableRows.ItemCount(bom?.Rows ?? 0), rows.Items, placedItems, unreadableItemNumbers);
            if (coverageWarning is not null) warnings.Add(coverageWarning);
        }
        catch (Exception ex) { warnings.Add($"balloon insertion failed: {ex.Message}"); }
        finally
        {
            // This runs even after a failure, so no entity or balloon is left selected for later
            // steps. A failed clear is only a warning.
            try { doc.ClearSelection2(true); }
            catch (COMException ex) { warnings.Add($"balloons: clearing the selection failed: {ex.Message}"); }
        }
        return hosts.ToReadOnlySet();
    }

    /// Per view, the components a balloon can attach to and the entity it
    /// attaches to. Components outside the BOM filter are skipped before any
    /// visibility query, and a reference-only view skips every component a
    /// primary view already exposes.
    private static List<ViewExposure> ReadComponentExposure(
        IReadOnlyList<HostView> views, BomInsertion? bom,
        BomBalloonTargetFilter? bomFilter, List<string> warnings, Action<PipelineStep>? onStep)
    {
        var exposure = new List<ViewExposure>();
        // Components exposed in a primary view.
        var primaryComponents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys of components that report no file path and so could not be
        // matched against the BOM — counted for the warning below.
        var unmatchedPaths = new HashSet<string>(StringComparer.Ordinal);
        int unavailable = 0;
        foreach (var candidate in views)
        {
            // A reference-only view skips every component a primary view
            // already exposes.
            HashSet<string>? skipBecausePrimary =
                candidate.ReferenceOnly && primaryComponents.Count > 0
                    ? primaryComponents
                    : null;
            if (onStep is not null) onStep(new PipelineStep.ScanningBalloonAttachments(candidate.Id));
            // The view is linked to the BOM before its probes and before any balloon goes in, so
            // balloons inserted later pick up the table's item numbers.
            LinkViewToBom(candidate, bom, warnings);
            var withAttachment = new Dictionary<string, BalloonHostAssignment.Attachment>(StringComparer.OrdinalIgnoreCase);
            var entities = new Dictionary<string, IEntity>(StringComparer.OrdinalIgnoreCase);
            foreach (var leaf in DrawingViewComponents.Leaves(candidate.View, "balloons", warnings))
            {
                // The first leaf wins per key.
                if (entities.ContainsKey(leaf.Key)) continue;
                // Only reference-only views skip components. The set stays null until a primary
                // view has exposed something, and primary views come first in `views`, so the set
                // is complete by then.
                if (skipBecausePrimary is not null && skipBecausePrimary.Contains(leaf.Key)) continue;
                // The model-path filter comes BEFORE the per-component visibility
                // query: in a big assembly most leaves belong to components with
                // no balloon of their own, and a query per such leaf is the
                // expensive out-of-process call this skip exists to avoid.
                if (bomFilter is not null && !bomFilter.IsEmpty && !bomFilter.ContainsAny(leaf.PathChain))
                {
                    // Only pathless leaves are counted here. A leaf with a path that simply is not
                    // in the BOM is filtered out silently.
                    if (leaf.Path.Length == 0) unmatchedPaths.Add(leaf.Key);
                    continue;
                }
                var entity = FirstVisibleAttachment(candidate.View, leaf.Component, out var attachment, out var probeFailed);
                if (probeFailed) unavailable++;
                if (entity is null) continue;
                // Both dictionaries share keys. The early ContainsKey check keeps the first leaf
                // that found an entity, and a leaf with no visible entity leaves room for a later
                // leaf with the same key.
                withAttachment[leaf.Key] = attachment;
                entities[leaf.Key] = entity;
            }
            if (withAttachment.Count == 0) continue;
            exposure.Add(new ViewExposure(candidate, withAttachment, entities));
            // Only primary views feed the skip set. A component exposed only in a reference-only
            // view stays eligible in later reference-only views, and BalloonHostAssignment picks
            // one host.
            if (!candidate.ReferenceOnly)
                foreach (var key in entities.Keys) primaryComponents.Add(key);
        }
        if (unmatchedPaths.Count > 0)
            warnings.Add(
                $"balloons: {unmatchedPaths.Count} component(s) could not report a file path, " +
                $"so they could not be matched against the BOM");
        if (unavailable > 0)
            warnings.Add(
                $"balloons: {unavailable} visibility query(ies) failed, so those components were " +
                $"treated as not shown");
        return exposure;
    }

    /// Links the view's balloon text to the inserted table's name before its
    /// balloons go in; a failed link is a warning.
    private static void LinkViewToBom(
        HostView candidate, BomInsertion? bom, List<string> warnings)
    {
        // With no table name, every view is left unlinked. Balloons then show their own numbering.
        if (string.IsNullOrWhiteSpace(bom?.Name)) return;
        var linked = BomTableWriter.LinkBalloons(candidate.View, bom.Name);
        if (!linked.ValueOr(false))
            warnings.Add(
                $"balloons: {candidate.Id} could not link balloon text to " +
                $"'{bom.Name}' ({linked.WhyFalse()})");
    }

    /// One live read of the inserted table feeds both downstream jobs: the
    /// balloon target filter, built from every model path the table's rows
    /// report, and the per-row item numbers. A row that will not report is
    /// counted for a warning.
    private static BomRows ReadBomRows(
        BomInsertion? bom, List<string> warnings)
    {
        if (bom?.Annotation is null) return BomRows.None;
        var paths = new List<string>();
        var items = new List<BomItem>();
        int unreadable = 0;
        // Only rows up to the count read at insertion are walked. If that count failed to read, it
        // is 0 and nothing is read.
        for (var row = 0; row < bom.Rows; row++)
        {
            try
            {
                string rowPath = "", name = "";
                // A row whose model-path result is not an array is skipped without being counted
                // as unreadable.
                if (bom.Annotation.GetModelPathNames(row, out rowPath, out name)
                    is not object?[] modelPaths) continue;
                // The row's item number, read in the same walk.
                if (BomTableRows.ItemNumberIn(rowPath) is {} item)
                    items.Add(new BomItem(item, Supplied.Text(name)));
                foreach (var modelPath in modelPaths)
                    if (modelPath is string path && !string.IsNullOrWhiteSpace(path))
                        paths.Add(path);
            }
            catch (COMException) { unreadable++; }
        }
        if (unreadable > 0)
            warnings.Add(
                $"BOM: {unreadable} row(s) would not report their model paths, so their items " +
                $"may go un-ballooned");
        var filter = new BomBalloonTargetFilter(paths);
        // An empty filter is turned into null so that callers treat "no paths read" and "no
        // filter" the same way.
        return new BomRows(filter.IsEmpty ? null : filter, items);
    }

    /// The component's first visible face in the view, else its first visible
    /// edge; null when it shows neither. `probeFailed` reports a visibility
    /// query that could not be run.
    private static IEntity? FirstVisibleAttachment(
        IView view, Component2 component,
        out BalloonHostAssignment.Attachment attachment,
        out bool probeFailed
    )
    {
        attachment = BalloonHostAssignment.Attachment.None;
        var face = FirstVisibleEntity(
            view, component, swViewEntityType_e.swViewEntityType_Face, out var facesFailed);
        if (face != null)
        {
            attachment = BalloonHostAssignment.Attachment.Face;
            probeFailed = facesFailed;
            return face;
        }

        var edge = FirstVisibleEntity(
            view, component, swViewEntityType_e.swViewEntityType_Edge, out var edgesFailed);
        // When a face is found, only the face probe's failure is reported. The edge probe is never
        // run, so the failure count stays lower than the number of queries that could have been
        // run.
        probeFailed = facesFailed | edgesFailed;
        // Null here means the component has neither a visible face nor a visible edge in this
        // view. The caller then gives it no entry, so it can never host a balloon in this view.
        if (edge is null) return null;
        attachment = BalloonHostAssignment.Attachment.Edge;
        return edge;
    }

    /// The component's first visible entity of ONE type, or null.
    /// `probeFailed` marks a query that could not be run.
    private static IEntity? FirstVisibleEntity(
        IView view, Component2 component,
        swViewEntityType_e type, out bool probeFailed)
    {
        var walk = EntityResolver.Visible(view, component, type);
        probeFailed = walk.Diagnostic is not null;
        return walk.Entities.OfType<IEntity>().FirstOrDefault();
    }

    /// One item balloon attached to the given entity in the host view.
    /// Returns null on any failure.
    private static INote? InsertItemBalloon(
        IModelDoc2 doc, IDrawingDoc drawing, HostView host, IEntity attachment,
        BalloonPlan recipe, List<string> warnings)
    {
        try
        {
            // The host view is activated for the insertion.
            var viewName = DrawingViewNames.OrPlaceholder(host.View);
            // The activation scope is disposed on every return path, including failures, so the
            // previous active view is handled by the scope.
            using var activation = ActiveViewScope.Activate(drawing, viewName, warnings);
            if (!activation.Activated) { warnings.Add($"balloons: could not activate view '{viewName}'"); return null; }
            // Any earlier selection is cleared so the balloon attaches to exactly this one entity.
            doc.ClearSelection2(true);
            // A failed selection returns null without a warning, and the component stays
            // unballooned.
            if (!attachment.Select4(false, null)) return null;
            return ((IModelDocExtension)doc.Extension)
                .InsertBOMBalloon2(ItemBalloonOptions(doc.Extension, ParseStyle(recipe.Style)));
        }
        catch (Exception ex)
        {
            warnings.Add($"balloons: item balloon failed on {DrawingViewNames.OrPlaceholder(host.View)}: {ex.Message}");
            return null;
        }
    }

    /// Removes one balloon — its annotation selected, then EditDelete. Used
    /// only for this run's own duplicates, never for user-authored geometry.
    private static void DeleteBalloon(IModelDoc2 document, INote note, List<string> warnings)
    {
        try
        {
            // A note with no annotation is left in place without a warning.
            if (note.GetAnnotation() is not IAnnotation annotation) return;
            document.ClearSelection2(true);
            if (!annotation.Select3(false, null))
            { warnings.Add("balloons: a duplicate balloon could not be selected for removal"); return; }
            document.EditDelete();
        }
        catch (COMException ex) { warnings.Add($"balloons: removing a duplicate balloon failed: {ex.Message}"); }
    }

    /// The number this balloon attaches to: the BOM link's item number, else
    /// the ball's own displayed text. Null when the note will not report
    /// either — "unreadable" is never read as a duplicate.
    private static string? ReadBalloonItemNumber(INote note)
    {
        // The linked BOM number comes first. Displayed text is used only when no link number
        // reads, for example when the view could not be linked.
        var linked = BalloonText(() => note.GetBomBalloonText(true));
        if (!string.IsNullOrEmpty(linked)) return linked;
        var shown = BalloonText(note.GetText);
        return string.IsNullOrEmpty(shown) ? null : shown;
    }

    private static string? BalloonText(Func<string?> read)
    {
        try
        {
            // A null read becomes empty and whitespace is trimmed, so a blank result falls through
            // to the next source. Only a COM failure gives null.
            return (read() ?? "").Trim();
        }
        catch (COMException) { return null; }
    }


    /// How many of the BOM's `listed` item(s) the created balloons named, and a
    /// warning when that is not all of them — null when coverage is complete or
    /// the table listed nothing. `ballooned` is the set of distinct item
    /// numbers that got a ball; when every row's item is known and every
    /// balloon reported its number, the missing items are named.
    /// `Math.Max(0, …)` keeps the count of missing items from going negative.
    internal static string? BalloonCoverageWarning(
        int listed, IReadOnlyList<BomItem> items,
        IReadOnlyCollection<string> ballooned, int unreadableItemNumbers)
    {
        if (listed <= 0) return null;
        // Items are named only when one item was read per counted row and every balloon reported
        // its number. Otherwise a gap could be a row that did not report, not a missing balloon.
        var unmatched = items.Count == listed && unreadableItemNumbers == 0
            ? BomTableRows.NotCalledOut(items, ballooned)
            : null;
        // Each ball is counted ONCE per row — an item ballooned from several
        // views is still one BOM-to-pointer connection.
        var calledOut = unmatched is null
            ? Math.Min(listed, BomTableRows.CalledOut(ballooned).Count)
            : listed - unmatched.Count;
        // Without named rows, the missing count is listed minus the items called out minus the
        // unreadable balloons. For example, 10 listed, 7 called out and 1 unreadable gives 2.
        // Math.Max stops it going below zero when more balls exist than rows.
        var unnamed = unmatched?.Count ?? Math.Max(0, listed - calledOut - unreadableItemNumbers);
        // Full coverage with no unreadable balloons gives no warning. Any unreadable balloon
        // always gives one, because its item cannot be checked.
        if (unnamed == 0 && unreadableItemNumbers == 0) return null;
        var unballoonable = unreadableItemNumbers > 0
            ? $"{unreadableItemNumbers} balloon(s) were placed but would not report an item number, so they could " +
              $"not be checked against the BOM; "
            : "";
        var missing = unnamed > 0
            ? (unmatched is null
                  ? $"{unnamed} item(s)"
                  : "item(s) " + string.Join(", ", unmatched.Select(item => item.Named)))
              + " show no visible geometry in any created view, so no view can carry their balloon; "
            : "";
        return $"balloons: {calledOut} of {listed} BOM item(s) ballooned — {unballoonable}{missing}" +
               $"release is blocked until every item is ballooned (add a section or exploded view)";
    }

    /// Moves every balloon of the run onto a ring around its own view, clear
    /// of the other views, the BOM table and the keep-out zones. A balloon
    /// whose position cannot be written keeps where it is.
    private static void SpaceBalloonsClearOfEachOther(
        IReadOnlyList<(HostView View, IReadOnlyList<INote> Balloons)> hosted,
        IReadOnlyList<HostView> views, BomInsertion? bom, IReadOnlyList<double[]> keepOuts,
        double sheetWidth, double sheetHeight, string? layout, List<string> warnings)
    {
        var groups = hosted
            .Select(host => RingAround(host.View, host.Balloons, BalloonObstacles(
                views, host.View.Id, bom, keepOuts, warnings)))
            .OfType<RingHost>().ToList();
        // If no view outline or balloon position could be read, every balloon keeps its inserted
        // position.
        if (groups.Count == 0) return;
        // One balloon diameter for the whole sheet, measured from all the
        // balloons of the run.
        var diameter = BalloonRing.MeasuredDiameterMetres(
            hosted.SelectMany(host => host.Balloons).ToList(), warnings);
        var placements = BalloonRing.PlaceEach(
            groups.Select(ring => ring.Host).ToList(), sheetWidth, sheetHeight, layout, diameter);
        // This indexing assumes PlaceEach returns one position per annotation, in group and
        // annotation order.
        for (int g = 0; g < groups.Count; g++)
            for (int i = 0; i < groups[g].Annotations.Count; i++)
            {
                // Only the x and y the ring chose are written. The z is 0 on the sheet plane.
                try { groups[g].Annotations[i].SetPosition2(placements[g][i][0], placements[g][i][1], 0); }
                catch (COMException) { /* the ball keeps its current position */ }
            }
    }

    /// One view's ring host: its outline and the CURRENT anchors of exactly
    /// the balloons built for it this run. Null when the outline cannot be
    /// read; individual balloons that refuse to read back are skipped — the
    /// ring then fits the rest.
    private static RingHost? RingAround(
        HostView candidate, IReadOnlyList<INote> balloons, IReadOnlyList<double[]> obstacles)
    {
        double[]? outline;
        try { outline = candidate.View.GetOutline() as double[]; }
        catch (COMException) { return null; }
        // An outline needs at least four values, taken here as two corners.
        if (outline is null || outline.Length < 4) return null;

        var annotations = new List<IAnnotation>();
        var anchors = new List<double[]>();
        foreach (var note in balloons)
        {
            try
            {
                if (note.GetAnnotation() is not IAnnotation annotation) continue;
                if (annotation.GetPosition() is not double[] p || p.Length < 2) continue;
                annotations.Add(annotation);
                // The position is copied into a new array, so later moves do not alter the anchor
                // the ring fits from.
                anchors.Add([p[0], p[1]]);
            }
            catch (COMException) { /* this balloon keeps its placement */ }
        }
        // A view with no readable balloon positions gets no ring and is dropped from spacing.
        if (annotations.Count == 0) return null;
        return new RingHost(annotations,
            new BalloonRing.Host(outline, anchors, obstacles));
    }

    /// Everything a ring around `hostId` must keep clear of: every other
    /// view's outline, the placed table's box when read back, and the
    /// keep-out zones. A view whose outline cannot be read is skipped with a
    /// warning.
    private static List<double[]> BalloonObstacles(
        IReadOnlyList<HostView> views, string hostId, BomInsertion? bom,
        IReadOnlyList<double[]> keepOuts, List<string> warnings)
    {
        var zones = new List<double[]>();
        var unreadable = new List<string>();
        foreach (var candidate in views)
        {
            // The host's own outline is not an obstacle, because the ring is built around it.
            if (string.Equals(candidate.Id, hostId, StringComparison.OrdinalIgnoreCase)) continue;
            if (RectGeometry.TryReadViewOutline(candidate.View, out var outline, out var why)) zones.Add(outline!);
            else unreadable.Add($"{candidate.Id} ({why})");
        }
        if (unreadable.Count > 0)
            warnings.Add($"balloons: the outline of {string.Join(", ", unreadable)} could not be read, so balloons " +
                $"on {hostId} were spaced without keeping clear of those views");
        // The table box counts only when it was read back with at least four values. Otherwise
        // balloons may overlap the table.
        if (bom?.Box is { Length: >= 4 } box) zones.Add(box);
        if (keepOuts != null)
            zones.AddRange(keepOuts.Where(zone => zone != null && zone.Length >= 4));
        return zones;
    }

    /// Recipe token → balloon style, unknown → circular.
    private static swBalloonStyle_e ParseStyle(string token) => (token ?? "").Trim().ToLowerInvariant() switch
    {
        "triangle" => swBalloonStyle_e.swBS_Triangle,
        "hexagon"  => swBalloonStyle_e.swBS_Hexagon,
        "box"      => swBalloonStyle_e.swBS_Box,
        "none"     => swBalloonStyle_e.swBS_None,
        _          => swBalloonStyle_e.swBS_Circular,
    };

    /// The options for one item balloon, every parameter set explicitly.
    internal static BalloonOptions ItemBalloonOptions(IModelDocExtension extension, swBalloonStyle_e style)
    {
        // Every option is written below rather than left to the document's defaults, so balloons
        // look the same whatever the document's own settings.
        var options = extension.CreateBalloonOptions();
        options.Style = (int)style;
        options.Size = 2;
        options.UpperTextContent = 1;
        options.UpperText = "";
        options.LowerTextContent = 0;
        options.LowerText = "";
        options.Layername = "-None-";
        options.ItemNumberStart = 1;
        options.ItemNumberIncrement = 1;
        options.ItemOrder = 1;
        return options;
    }
}
