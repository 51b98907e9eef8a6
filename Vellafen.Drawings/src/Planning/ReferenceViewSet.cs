using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The views a reference draws a sheet of, each already renamed to the one its spec will carry and ordered so that every view's
/// parent is placed before it.
/// </summary>
internal static class ReferenceViewSet
{
    /// <summary>Views the reference wrote that can actually be produced — with the flat pattern dropped where the model makes
    /// none.</summary>
    public static int Producible(ReferenceLayoutSheet sheet, bool makesAFlatPattern) =>
        sheet.Views.Count(view => makesAFlatPattern || view.Role is not ReferenceViewRole.FlatPattern);

    /// <summary>The surviving views, in an order a parent always precedes, each under the name its spec carries.</summary>
    public static List<ReferenceSlot> Build(
        ReferenceLayoutSheet sheet,
        string reference,
        ModelContextSummary model,
        bool makesAFlatPattern,
        DrawingDecisions decisions,
        double scale,
        string projection,
        IReadOnlyList<double> scaleLadder)
    {
        // Ids are compared without case so two kinds differing only in case still get distinct ids
        // from MakeViewId.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        // From the name the reference calls the view to the id it is given — a derived view's parent is keyed by the
        // reference's own spelling of it.
        Dictionary<string, string> byReferenceName = new(StringComparer.Ordinal);
        List<ReferenceSlot> slots = [];
        // Parents must be named before their children, since a child's parent id is looked up from
        // views already handled.
        foreach (ReferenceLayoutView seen in ParentsFirst(sheet.Views))
        {
            // A dropped flat pattern never enters byReferenceName, so any view derived from it
            // loses its parent and is dropped too.
            if (seen.Role is ReferenceViewRole.FlatPattern && !makesAFlatPattern) continue;

            // A view whose parent the sheet did not keep is dropped with it.
            string? parentName = seen.Parent;
            string? parent = parentName is not null && byReferenceName.TryGetValue(parentName, out string? mapped) ? mapped : null;
            // Only derived roles need a parent; a base or pictorial view whose parent is unknown
            // is kept and stands alone.
            if (NeedsAParent(seen.Role) && parent is null) continue;

            string id = ViewSpecBuilder.MakeViewId(seen.Kind, used);
            // A later view reusing a reference name overwrites the mapping, so children after it
            // point at the newer id.
            byReferenceName[seen.Name] = id;
            slots.Add(new ReferenceSlot(id, SpecOf(seen, id, parent, reference, model, scale), seen));
        }

        return Measured(slots, model, decisions, scale, projection, scaleLadder);
    }

    /// <summary>The reference's views, a view only after the one it reads from. Base views start the queue, and among the
    /// starting views those with more children come first.</summary>
    internal static IEnumerable<ReferenceLayoutView> ParentsFirst(IReadOnlyList<ReferenceLayoutView> views)
    {
        HashSet<string> emitted = new(StringComparer.Ordinal);
        // Roots are views with no parent or with a parent name absent from the sheet; views in a
        // parent cycle never reach the queue and are never emitted.
        Queue<ReferenceLayoutView> queue = new(
            views
                // A view whose parent is not among the views starts the queue as well.
                .Where(view => view.Parent is null || views.All(other => other.Name != view.Parent))
                .OrderBy(view => view.Role == ReferenceViewRole.Base ? 0 : 1)
                .ThenByDescending(view => views.Count(other => other.Parent == view.Name)));
        while (queue.Count > 0)
        {
            ReferenceLayoutView view = queue.Dequeue();
            // A view reachable twice, or sharing a name with another, is emitted only the first
            // time.
            if (!emitted.Add(view.Name)) continue;

            yield return view;
            foreach (ReferenceLayoutView child in views.Where(other => other.Parent == view.Name))
                queue.Enqueue(child);
        }
    }

    private static bool NeedsAParent(ReferenceViewRole role) =>
        role is ReferenceViewRole.Projected or ReferenceViewRole.Section or ReferenceViewRole.Detail or ReferenceViewRole.Auxiliary;

    private static DrawingViewSpec SpecOf(
        ReferenceLayoutView seen, string id, string? parentId, string reference, ModelContextSummary model, double scale) =>
        (seen.Role switch
        {
            ReferenceViewRole.Base => new() {CreationIntent = "named_model_view", ModelViewName = DrawingAddViewKinds.NamedOrientation(seen.Kind)},
            ReferenceViewRole.Pictorial => new() {CreationIntent = "named_model_view", ModelViewName = "*Isometric", Scale = OwnScale(seen, scale)},
            ReferenceViewRole.Projected => new() {CreationIntent = "projected_from_parent", SectionDirection = seen.Side},
            ReferenceViewRole.FlatPattern => new()
            {
                CreationIntent = "flat_pattern_from_configuration",
                ConfigName = Supplied.Text(model.FlatPatternConfigName),
                HideBendLines = false,
                ShowBendNotes = seen.BendNotes,
                StatesOverallSize = seen.OverallSize,
                CalloutNotes = seen.Label is null ? null : [seen.Label],
                CalloutNotesAbove = seen.LabelAbove,
                CalloutNotesFormat = seen.LabelFormat
            },
            ReferenceViewRole.Section => new() {CreationIntent = "section_from_parent"},
            ReferenceViewRole.Detail => new() {CreationIntent = "detail_from_parent"},
            _ => new DrawingViewSpec {CreationIntent = "auxiliary_from_parent"}
        }) with
        {
            Id = id,
            Kind = seen.Kind,
            ParentViewId = NeedsAParent(seen.Role) ? parentId : null,
            NormalizedCenter = seen.Centre,
            CenterSource = "reference",
            ReferenceView = seen.Name,
            ReferenceDimensions = seen.Dimensions,
            DisplayMode = seen.DisplayMode,
            Required = true,
            Reason = $"as {reference} draws it",
        };

    /// <summary>
    /// A pictorial keeps the sheet scale unless its own factor differs from 1 by more than 0.001; a
    /// factor of 2 on a 0.5 sheet gives 1.
    /// </summary>
    private static double? OwnScale(ReferenceLayoutView seen, double scale) =>
        Math.Abs(seen.ScaleFactor - 1d) > 0.001 ? scale * seen.ScaleFactor : null;

    /// <summary>Builds the reference's derived views and applies the section cut, then keeps only the views that can be placed
    /// and whose parent was kept.</summary>
    private static List<ReferenceSlot> Measured(
        List<ReferenceSlot> slots,
        ModelContextSummary model,
        DrawingDecisions decisions,
        double scale,
        string projection,
        IReadOnlyList<double> scaleLadder)
    {
        List<DrawingViewSpec> specs = slots.Select(slot => slot.Spec).ToList();
        // The first detail or auxiliary view's parent is passed on as the known first-axis parent;
        // with none, null is passed.
        string? known = specs.FirstOrDefault(spec => spec.CreationIntent is "detail_from_parent" or "auxiliary_from_parent")?.ParentViewId;
        specs = ViewSpecBuilder.ApplyDerivedViews(specs, model.Geometry, scale, projection, scaleLadder,
            addMissing: false, parentId: known);
        specs = ViewSpecBuilder.ApplySectionCut(specs, decisions.SectionPlane, model.Geometry?.Envelope, projection);
        // Specs are matched back to slots by index, so the derived-view and section steps must
        // return one spec per input, in the same order.
        List<ReferenceSlot> placeable = slots.Select((slot, index) => slot with {Spec = specs[index]}).Where(slot => IsPlaceable(slot.Spec)).ToList();
        // Repeated until nothing more is removed, so every descendant of a dropped view is removed too.
        List<ReferenceSlot> kept = placeable;
        int before;
        do
        {
            before = kept.Count;
            HashSet<string> keptIds = kept.Select(slot => slot.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            kept = kept.Where(slot => slot.Spec.ParentViewId is null || keptIds.Contains(slot.Spec.ParentViewId)).ToList();
        }
        while (kept.Count < before);
        return kept;
    }

    /// <summary>
    /// A derived view is placeable only once the earlier steps gave it its cut offset, radius or
    /// fold angle; other intents always pass.
    /// </summary>
    private static bool IsPlaceable(DrawingViewSpec spec) =>
        spec.CreationIntent switch
        {
            "section_from_parent" => spec.SectionOffset is not null,
            "detail_from_parent" => spec.DetailRadius is not null,
            "auxiliary_from_parent" => spec.AuxiliaryFoldAngleDegrees is not null,
            _ => true,
        };
}
