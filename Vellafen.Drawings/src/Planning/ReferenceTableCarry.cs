using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Decides which of the reference drawing's tables the new drawing carries, at what proportions, and
/// which ones it does not — with the reason for every leaving. Pure: the reference book read off the
/// sample, the parts read out of the recipe that drew it, and this.
///
/// Everything carried and left out is written to the plan rather than silently dropped.
/// Nothing is carried by default — what we do not generate we do not put in our drawings.
/// </summary>
public static class ReferenceTableCarry
{
    public static CarriedTables Carry(ReferenceTables? tables, TableCarryTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (tables is null) return CarriedTables.None(target.Bom);

        var sheet = SheetOf(tables, target);
        if (sheet is null) return CarriedTables.None(target.Bom);

        var plan = new CarriedTablesPlan { Reference = tables.Reference };
        var bom = target.Bom;
        var carried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in tables.OnSheet(sheet.Value))
        {
            // A second table of a carried kind (weldment, bom, hole, revision) is left out as
            // "secondOfAKind" once one of that kind is in the plan, compared case-insensitively.
            // "general" and unknown kinds are never in that set, so every general table is decided
            // on its own.
            var decision = carried.Contains(entry.Kind) && IsCarriedKind(entry.Kind)
                ? LeftOut(entry.Kind, "secondOfAKind")
                : Decide(entry, target);

            if (decision.Carried is not null)
            {
                plan.Tables.Add(decision.Carried);
                carried.Add(decision.Carried.Kind);
            }
            // The same reason record is added once only; two equal left-out entries from one sheet
            // collapse into one.
            if (decision.LeftOut is not null && !plan.LeftOut.Contains(decision.LeftOut))
                plan.LeftOut.Add(decision.LeftOut);
            // The last BOM decision on the sheet wins, so with several BOM entries the shape
            // follows the latest one decided, not the first.
            if (decision.Bom is not null) bom = decision.Bom;
        }

        // A sheet that yielded no carried table and no left-out reason is reported as None,
        // exactly as if there were no reference tables, and the planned BOM goes back untouched.
        return plan.Tables.Count is 0 && plan.LeftOut.Count is 0
            ? CarriedTables.None(target.Bom)
            : new CarriedTables(plan, bom);
    }

    private static int? SheetOf(ReferenceTables tables, TableCarryTarget target) =>
        // For an assembly the BOM stands on its own sheet; a part's tables stand on the sheet it is drawn on.
        target.IsAssembly ? tables.SheetCarrying("bom") ?? 1 : target.DrawnOnSheet;

    private static bool IsCarriedKind(string kind) =>
        kind is "weldment" or "bom" or "hole" or "revision";

    private static Decision Decide(ReferenceTableEntry entry, TableCarryTarget target) => entry.Kind switch
    {
        "weldment" => CutList(entry, target),
        "bom" => Bom(entry, target),
        "hole" => HoleTable(entry, target),
        "revision" => Revision(entry, target),
        "general" => General(entry),
        _ => Other(entry),
    };

    /// <summary>
    /// The miscellaneous notes go in as filled cells, in the reference's own layout: its column
    /// widths, row heights, merged cells and title visibility. Cells that could not be filled are
    /// listed as left blank.
    /// </summary>
    private static Decision General(ReferenceTableEntry entry)
    {
        if (entry.General is not { } recorded) return LeftOut("general", "noHeadings", entry.Title);
        return General(entry, recorded, GeneralTableCells.Of(recorded));
    }

    private static Decision General(ReferenceTableEntry entry, DdmTable recorded,
        GeneralTableCells.Reading reading)
    {
        if (reading.Cells is not { } cells) return LeftOut("general", reading.LeftOutBecause, entry.Title);

        return new Decision(Carried: new CarriedTable
        {
            Kind = entry.Kind,
            AnchorType = entry.AnchorType,
            NormalizedAnchor = entry.Anchor,
            NormalizedZone = entry.Zone,
            Cells = cells.Rows,
            MergedCells = recorded.MergedCells?.ToList(),
            Size = new TableSize
            {
                ColumnWidthsM = recorded.ColumnWidthsM.ToList(),
                RowHeightsM = recorded.RowHeightsM.ToList(),
                TitleVisible = recorded.TitleVisible ?? false,
            },
            LeftBlank = cells.LeftBlank.ToList(),
        }, LeftOut: null);
    }

    private static Decision CutList(ReferenceTableEntry entry, TableCarryTarget target)
    {
        if (target.IsAssembly || !IsAWeldment(target.Model))
            return LeftOut("weldment", "notForThisModel");

        var view = CutListHost(target.Views);
        return view is null
            ? LeftOut("weldment", "noView")
            : new Decision(Placed(entry, view), LeftOut: null);
    }

    private static Decision Bom(ReferenceTableEntry entry, TableCarryTarget target)
    {
        if (!target.IsAssembly) return LeftOut("bom", "notForThisModel");

        var planned = target.Bom;
        // Nothing is carried where no list was planned.
        if (planned is null) return new Decision(Carried: null, LeftOut: null);

        // Only a BOM decision sets Bom, so only BOM entries reshape the planned list.
        return new Decision(Placed(entry), LeftOut: null, Bom: Shaped(planned, entry));
    }

    private static Decision HoleTable(ReferenceTableEntry entry, TableCarryTarget target)
    {
        if (target.IsAssembly) return LeftOut("hole", "notForThisModel");
        // Without the holes read from geometry there is no view they belong to — a hole table
        // parked on the nearest guess would be exactly the drawing this project refuses.
        if (target.Model.Geometry is not { } geometry)
            return LeftOut("hole", "holesUnread");

        var host = HoleHost(target.Views, geometry);
        return host is null
            ? LeftOut("hole", "noView")
            : new Decision(Placed(entry, host.View.Id, host.Axis), LeftOut: null);
    }

    private static Decision Revision(ReferenceTableEntry entry, TableCarryTarget target)
    {
        // A company template already carries this sheet's revision block; writing the recorded one
        // too would be two blocks on one drawing.
        if (!DrawingAnnotationStage.ShouldInsertRevisionTable(target.TemplateSource))
            return LeftOut("revision", "companyTemplate");

        // Asking for a revision table the target does not record is said as such rather than
        // answered with a blank.
        return target.RevisionTable is not null
            ? new Decision(new CarriedTable
            {
                Kind = entry.Kind,
                BlankRows = entry.BlankRows,
                Release = DatedAs(entry, target.Dates),
            }, LeftOut: null)
            : LeftOut("revision", "notRecorded");
    }

    /// <summary>
    /// The release row of the recorded revision table, with the date pattern its rows are written in.
    /// </summary>
    private static RevisionRelease? DatedAs(ReferenceTableEntry entry, DateConvention dates)
    {
        // A missing release row still carries the table, with Release left null.
        if (entry.Release is not { } release) return null;
        return new RevisionRelease
        {
            Revision = release.Revision,
            DatePattern = DrawingDateFormat.RowPattern(dates, entry.Revisions),
        };
    }

    private static Decision Other(ReferenceTableEntry entry) => entry.RecordedType switch
    {
        // Born with the drawing; never on a carried sheet.
        "swTableAnnotation_TitleBlock" => new Decision(Carried: null, LeftOut: null),
        "swTableAnnotation_BendTable" => LeftOut("bend", "ownValues"),
        "swTableAnnotation_WeldTable" => LeftOut("weld", "ownValues"),
        "swTableAnnotation_PunchTable" => LeftOut("punch", "ownValues"),
        "swTableAnnotation_GeneralTolerance" => LeftOut("tolerance", "notDrawn"),
        // Only the table types the rule is known for are carried; the rest are left out by name.
        _ => LeftOut("other", "notDrawn", entry.Title),
    };

    private static CarriedTable Placed(
        ReferenceTableEntry entry, string? hostViewId = null, int? holeAxis = null) => new()
    {
        Kind = entry.Kind,
        HostViewId = hostViewId,
        HoleAxis = holeAxis,
        AnchorType = entry.AnchorType,
        NormalizedAnchor = entry.Anchor,
        NormalizedZone = entry.Zone,
    };

    /// <summary>
    /// The planned list keeps its type, its place and its configuration; the sample shapes how it is
    /// drawn — see <see cref="ReferenceBomShape"/>. A sample with no headings leaves the columns and
    /// form as planned; one that set a heading is reproduced rather than second-guessed.
    /// </summary>
    private static BomTablePlan Shaped(BomTablePlan plan, ReferenceTableEntry entry)
    {
        // One non-empty column title counts as headed; then the sample's columns and form replace
        // the plan's wholesale. Numbering and detailed cut list follow the sample whenever it
        // records them, headed or not.
        var headed = entry.Columns.Any(static title => title.Length > 0);
        return new BomTablePlan
        {
            BomType = plan.BomType,
            Anchored = plan.Anchored,
            AnchorType = plan.AnchorType,
            NormalizedPosition = plan.NormalizedPosition,
            Configuration = plan.Configuration,
            Columns = headed ? entry.Columns.ToList() : plan.Columns,
            Form = headed ? entry.Form : plan.Form,
            Numbering = entry.Bom?.Numbering ?? plan.Numbering,
            DetailedCutList = entry.Bom?.DetailedCutList ?? plan.DetailedCutList,
            Size = plan.Size,
            ReservedZone = plan.ReservedZone,
        };
    }

    /// <summary>
    /// A weldment, for the cut list's sake: one with structural members recorded, or else a part
    /// whose type is read as a weldment and which is not sheet metal.
    /// </summary>
    private static bool IsAWeldment(ModelContextSummary model)
    {
        // Recorded structural members decide it outright, even for sheet metal; the sheet-metal
        // exclusion applies only to the part-type guess.
        if (model.Weldment is { Members.Count: > 0 }) return true;
        return DrawingPartTypes.Normalize(model.PartTypeGuess) is "weldment" && !model.IsSheetMetal;
    }

    /// <summary>
    /// The view a cut list sits in: the first planned view that may host a table, else the first
    /// named model view.
    /// </summary>
    private static string? CutListHost(IReadOnlyList<DrawingViewSpec> views) =>
        Hosts(views).Select(static view => view.Id).FirstOrDefault()
        ?? views.FirstOrDefault(view => view.CreationIntent is "named_model_view" && view.Id is not null)?.Id;

    /// <summary>
    /// The view a hole table is read against, and the model axis its holes run along: a hole list
    /// over a view measured along the wrong axis is worse than none. The host is the planned view
    /// whose normal axis (<see cref="Model.StandardViewAxes"/>) the most axis-aligned holes run along.
    /// </summary>
    private static HoleHostView? HoleHost(IReadOnlyList<DrawingViewSpec> views, ModelGeometryIndex geometry) =>
        Hosts(views)
            .Select(view =>
            {
                // A view kind with no standard axes cannot host a hole table and is dropped.
                var frame = Model.StandardViewAxes.For(view.Kind);
                return frame is null ? null : new HoleHostView(view, frame.NormalAxis, HolesAlong(geometry, frame.NormalAxis));
            })
            // A view with no holes of its own to list is not the host however far down the list it is.
            .OfType<HoleHostView>()
            .Where(host => host.Holes > 0)
            .OrderByDescending(host => host.Holes)
            .FirstOrDefault();

    private static int HolesAlong(ModelGeometryIndex geometry, int axis) =>
        geometry.Holes.Count(hole => hole.Axis is { IsAxisAligned: true } direction && direction.DominantAxis == axis);

    /// <summary>
    /// The planned views a table may be placed in: one that stands on geometry, not a reference-only
    /// ghost or a derived section.
    /// </summary>
    private static IEnumerable<DrawingViewSpec> Hosts(IReadOnlyList<DrawingViewSpec> views) =>
        views.Where(view => view.Id is not null && !view.ReferenceOnly &&
                            view.CreationIntent is "named_model_view" or "projected_from_parent" &&
                            Model.StandardViewAxes.For(view.Kind) is not null);

    /// <summary>
    /// The title is kept only where a kind has more than one possible table, general or other, so
    /// the left-out entry can be told apart.
    /// </summary>
    private static Decision LeftOut(string table, string reason, string? title = null) =>
        new(Carried: null, LeftOut: new TableLeftOut(table, reason, title));

    /// <param name="Carried">What to carry; null when the table is not.</param>
    /// <param name="LeftOut">Why a table present on the sheet is not carried; null when it is.</param>
    /// <param name="Bom">The shape the sheet's BOMs are drawn in; null when no decision was about one.</param>
    private sealed record Decision(CarriedTable? Carried, TableLeftOut? LeftOut, BomTablePlan? Bom = null);

    private sealed record HoleHostView(DrawingViewSpec View, int Axis, int Holes);
}

/// <summary>
/// The shape a reference table's bill of materials is drawn in: its type, its numbering and whether
/// it carries a detailed cut list.
/// </summary>
public sealed record ReferenceBomShape(string BomType, string Numbering, bool DetailedCutList);
