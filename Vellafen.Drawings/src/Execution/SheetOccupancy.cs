using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

// The write seam's collision snapshot as its own object: what is ON the sheet, kept current through every placement.

/// <summary>What is on the sheet: the reserved boxes a placement must keep clear of.</summary>
public sealed class SheetOccupancy
{
    private readonly List<double[]> _boxes = new();

    /// <summary>Reserved boxes, <c>[minX, minY, maxX, maxY]</c>, in placement order.</summary>
    public IReadOnlyList<double[]> Boxes => _boxes;

    /// <summary>A snapshot seeded from the sheet's hard keep-outs, view outlines and annotation boxes.</summary>
    public static SheetOccupancy Seed(
        IReadOnlyList<double[]> keepOuts,
        IReadOnlyDictionary<string, double[]>? viewOutlines,
        IReadOnlyList<double[]>? annotationBoxes = null)
    {
        var snapshot = new SheetOccupancy();
        snapshot.ReserveAll(keepOuts);
        snapshot.ReserveAll(viewOutlines?.Values);
        // Pre-placement annotations — the title block, the border, the notes already on the sheet — are ink too.
        snapshot.ReserveAll(annotationBoxes);
        return snapshot;
    }

    /// <summary>Reserve a placed box; a box with fewer than four values or no positive width and height is ignored.</summary>
    public void Reserve(double[]? box)
    {
        if (box is null || box.Length < 4) { return; }
        // An inverted or zero-area box would never intersect, so it is not stored; a box with more
        // than four values is cut down to its first four.
        if (box[2] <= box[0] || box[3] <= box[1]) { return; }

        // The box is copied, so the caller's array can change later without moving a reserved box.
        _boxes.Add([box[0], box[1], box[2], box[3]]);
    }

    public void ReserveAll(IEnumerable<double[]>? boxes)
    {
        foreach (var box in boxes ?? Array.Empty<double[]>())
        {
            Reserve(box);
        }
    }

    /// <summary>Reserve the text box of every annotation passed.</summary>
    public void ReserveAnnotations(IEnumerable<IAnnotation> annotations)
    {
        foreach (var annotation in annotations ?? Array.Empty<IAnnotation>())
        {
            Reserve(AnnotationTextBoxReader.BoxOf(annotation));
        }
    }

    /// <summary>The first box the screen-metre box overlaps — a reserved one, else an <c>alsoAvoid</c> one — or <c>null</c>.</summary>
    public double[]? FirstHit(double[] box, IReadOnlyList<double[]>? alsoAvoid = null)
    {
        if (box is null || box.Length < 4) { return null; }

        foreach (var reserved in _boxes)
        {
            // Reserved boxes are checked before alsoAvoid ones, each in order, so a hit reports
            // the earliest reserved box.
            if (RectGeometry.Intersect(box, reserved)) { return reserved; }
        }

        foreach (var avoid in alsoAvoid ?? Array.Empty<double[]>())
        {
            // Unlike reserved boxes, alsoAvoid entries are not checked when stored, so null or
            // short ones are skipped here.
            if (avoid is not null && avoid.Length >= 4 && RectGeometry.Intersect(box, avoid)) { return avoid; }
        }

        return null;
    }

    /// <summary>True when the screen-metre <paramref name="box"/> overlaps no reserved box or <paramref name="alsoAvoid"/> one.</summary>
    public bool IsFree(double[] box, IReadOnlyList<double[]>? alsoAvoid = null)
        => box is not null && box.Length >= 4 && FirstHit(box, alsoAvoid) is null;

    /// <summary>Clone of the current reserved boxes (caller may store on an outline record).</summary>
    public List<double[]> Snapshot() => _boxes.Select(static b => new[] { b[0], b[1], b[2], b[3] }).ToList();
}

/// <summary>Mutable telemetry of one sheet (or, merged, of one run).</summary>
internal sealed class SheetOutcome
{
    public List<string> CreatedViews { get; } = new();
    public List<string> SkippedRequired { get; } = new();
    public List<string> SkippedOptional { get; } = new();
    /// <summary>Dimensions taken off the sheet.</summary>
    public List<string> DimensionsTakenOff { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Every drawing-view spec that was attempted.</summary>
    public List<DrawingViewSpec> AttemptedViews { get; } = new();
    /// <summary>Learned views the sheet did not build.</summary>
    public List<string> UnbuiltLearnedViews { get; } = new();
    // A view on the sheet under its planned label.
    public List<string> PlacedViews { get; } = new();
    // Each view the plan asked for that the sheet does not have, why, and whether the plan required it.
    public List<ViewNotAsPlanned> ViewsNotAsPlanned { get; } = new();
    // The table kinds the sheet named.
    readonly HashSet<string> _tablesSaid = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Tables that could not be carried, each with the why — merged onto the run.</summary>
    public List<TableLeftOut> TablesLeftOut { get; } = new();
    /// <summary>
    /// The sheet's caveats.
    /// </summary>
    public DrawingCaveats Caveats { get; set; } = DrawingCaveats.None;

    /// <summary>The kinds the sheet required and did not have.</summary>
    public IReadOnlyList<string> RequiredViewsNotDrawn => ViewsNotAsPlanned
        .Where(static view => view.Required)
        .Select(static view => view.Kind)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The content gaps of the sheet: <c>views</c> when a required view was not drawn, and <c>bom</c> when
    /// the sheet named a bill of materials.</summary>
    public IReadOnlyList<string> ContentNotAsPlanned =>
        (RequiredViewsNotDrawn.Count > 0 ? new[] { "views" } : Array.Empty<string>())
        .Concat(TableSaid("bom") ? new[] { "bom" } : Array.Empty<string>())
        .ToList();

    /// <summary>The sheet's written assembly note, if any.</summary>
    public AssemblyNote? AssemblyNote { get; private set; }

    /// <summary>How the sheet's title block answered with the model's own values, if it did.</summary>
    public ReferenceValuesOutcome? ReferenceValues { get; private set; }

    /// <summary>The notes carried down from the reference sheet, if any.</summary>
    public ReferenceNotesOutcome? ReferenceNotes { get; private set; }

    public void Created(string entry) => CreatedViews.Add(entry);

    /// <summary>A view placed under <paramref name="plannedView"/>'s name and created as <paramref name="placedView"/>.</summary>
    public void Placed(string plannedView, string placedView)
    {
        PlacedViews.Add(plannedView);
        Created(CreatedViewEntry.Of(plannedView, placedView));
    }

    /// <summary>
    /// A view this drawing created and then withdrew: it is taken out of the placed and created lists and recorded
    /// as not as planned.
    /// </summary>
    public void Withdrawn(
        DrawingViewSpec spec,
        bool required,
        string label,
        string? placedView,
        string why)
    {
        PlacedViews.Remove(label);
        // The created entry is rebuilt from the same label and placed name that Placed used, so it
        // must match exactly for the removal to find it; only the first matching entry is removed.
        CreatedViews.Remove(CreatedViewEntry.Of(label, placedView));
        NotAsPlanned(spec, required, label, why);
    }

    /// <summary>A view the plan asked for that was left off, naming <em>why</em> — recorded in the required or
    /// optional ledger.</summary>
    public void NotAsPlanned(DrawingViewSpec spec, bool required, string label, string why)
    {
        // The ledger records the spec's kind, while the skip text uses the label, so
        // RequiredViewsNotDrawn groups by kind.
        ViewsNotAsPlanned.Add(new ViewNotAsPlanned(spec.Kind, required, why));
        Skip(required, label + ": " + why);
    }

    /// <summary>A sheet of the plan that was lost: every view the plan put on it is recorded as not as planned.</summary>
    public void SheetLost(DrawingSheetPlan sheet, string entry)
    {
        ViewsNotAsPlanned.AddRange(
            sheet.Views.Select(view => new ViewNotAsPlanned(view.Kind, view.Required, entry)));
        // The lost sheet is one required skip if any of its views was required, otherwise one
        // optional skip, with a single entry for the whole sheet.
        Skip(sheet.Views.Any(static view => view.Required), entry);
    }

    public void Warn(string warning) => Warnings.Add(warning);

    /// <summary>A table the sheet named that could not be carried.</summary>
    public void TableLeftOff(string kind, string entry)
    {
        // Recording the kind makes ContentNotAsPlanned report "bom" when the kind is a bill of
        // materials; kinds are compared without regard to case.
        _tablesSaid.Add(kind);
        // A table left off always counts as a required skip.
        Skip(true, entry);
    }

    public bool TableSaid(string kind) => _tablesSaid.Contains(kind);

    /// <summary>A folded-edge bend marker's outcome against the view it was attempted in — one `views:` entry when it
    /// hid, one sheet warning when it faulted. Never a skip.</summary>
    public void HidFoldedBendLines(BendLinesInView inView)
    {
        if (inView.Hid is { } hid) { Created("views: " + inView.In(hid)); }
        if (inView.Fault is { } fault) { Warn(inView.In(fault)); }
    }

    /// <summary>The sheet's one assembly note.</summary>
    public void NoteAssembly(AssemblyNote note) => AssemblyNote = note;

    /// <summary>The sheet's reference values replaced by the model's own fields.</summary>
    public void ReplacedReferenceValues(ReferenceValuesOutcome outcome)
    {
        ReferenceValues = outcome;
        Created(outcome.Entry);
    }

    /// <summary>The reference's tables this sheet could not carry, each with its why; each is warned about once.</summary>
    public void LeftOutReferenceTables(string reference, IEnumerable<TableLeftOut> tables)
    {
        // The list is copied before the loop because TablesLeftOut grows inside it. Except also
        // drops duplicates within the incoming tables, so each table is added and warned about
        // once.
        foreach (var left in tables.Except(TablesLeftOut).ToList())
        {
            TablesLeftOut.Add(left);
            Warn($"the tables of {reference}: not carried — {left.English}");
        }
    }

    /// <summary>The notes carried down from the reference sheet.</summary>
    public void CarriedReferenceNotes(ReferenceNotesOutcome outcome)
    {
        ReferenceNotes = outcome;
        Created(outcome.Entry);
    }

    /// <summary>A drawing-view spec that was attempted, founded or not.</summary>
    public void Attempted(DrawingViewSpec spec) => AttemptedViews.Add(spec);

    /// <summary>A thing not done, recorded in the required or optional ledger.</summary>
    public void Skip(bool required, string entry) => SkipLedger.Record(SkippedRequired, SkippedOptional, required, entry);

    /// <summary>A placed dimension taken off the sheet: reported as a required skip.</summary>
    public void TookOff(DimensionWriter.OffThePart off)
    {
        DimensionsTakenOff.Add(off.Printed);
        // A removed dimension always counts as a required skip, because no other dimension on the
        // sheet states that size.
        Skip(true, $"dimension {off.Printed} in '{off.ViewId}': {off.Why}, so it was taken off the sheet and no other dimension " +
            "states that size — dimension it where a view draws what it measures before releasing");
    }

    /// <summary>A learned view the sheet did not build.</summary>
    public void UnbuiltLearnedView(string entry) => UnbuiltLearnedViews.Add(entry);

    /// <summary>The sheet's serializable result.</summary>
    public DrawingSheetResult AsSheetResult(string sheetName) => new()
    {
        SheetName = sheetName,
        CreatedViews = new List<string>(CreatedViews),
        SkippedRequired = new List<string>(SkippedRequired),
        SkippedOptional = new List<string>(SkippedOptional),
        Warnings = new List<string>(Warnings),
    };

    /// <summary>Append this sheet into a caller-owned outcome — the batch result composes one run's sheets in order.</summary>
    public void MergeInto(SheetOutcome run)
    {
        // Lists are appended in sheet order, so the merged run keeps each sheet's entries in the
        // order the sheets were merged.
        run.CreatedViews.AddRange(CreatedViews);
        run.SkippedRequired.AddRange(SkippedRequired);
        run.SkippedOptional.AddRange(SkippedOptional);
        run.DimensionsTakenOff.AddRange(DimensionsTakenOff);
        run.Warnings.AddRange(Warnings);
        run.AttemptedViews.AddRange(AttemptedViews);
        run.UnbuiltLearnedViews.AddRange(UnbuiltLearnedViews);
        run.PlacedViews.AddRange(PlacedViews);
        run.ViewsNotAsPlanned.AddRange(ViewsNotAsPlanned);
        // Tables already on the run are not added again, so the same table left out on several
        // sheets appears once.
        run.TablesLeftOut.AddRange(TablesLeftOut.Except(run.TablesLeftOut).ToList());
        run._tablesSaid.UnionWith(_tablesSaid);
        // Caveats are combined with And rather than replaced, so the run carries every sheet's
        // caveats.
        run.Caveats = run.Caveats.And(Caveats);
    }
}

internal readonly record struct PickBox(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>A box of radius <paramref name="half"/> around the point (metres, for the reserved-box representation).</summary>
    public static PickBox Around(SheetPoint at, double half)
        => new(at.X - half, at.Y - half, at.X + half, at.Y + half);

    /// <summary>True when the point lies inside the box, edges included.</summary>
    public bool Holds(SheetPoint point)
        => point.X >= MinX && point.X <= MaxX && point.Y >= MinY && point.Y <= MaxY;
}
