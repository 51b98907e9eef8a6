using System.Runtime.InteropServices;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reference-integrity signal for a sketch feature: the relations whose SolidWorks status marks
/// them unresolvable, plus the solver's constrained-status / rebuild-error verdict — each relation
/// by its 0-based position in <c>IRelationManager.GetRelations(0)</c> so a client overlays it on
/// the feature-tree row it was read from.
/// </summary>
public sealed partial record SketchReferenceScan
{
    /// <summary>False when <c>GetSpecificFeature2</c> is not an <c>ISketch</c> — the other fields carry nothing.</summary>
    public required bool IsSketch { get; init; }

    /// <summary>The scan could not read everything it needed.</summary>
    public bool ScanFailed { get; init; }

    /// <summary>
    /// The record is 0-based by position in GetRelations(0), or UnmatchedRelationIndex when its
    /// place could not be fixed.
    /// </summary>
    public IReadOnlyList<SketchRelationRecord> Broken { get; init; } = Array.Empty<SketchRelationRecord>();
    public IReadOnlyList<SketchRelationRecord> Dangling { get; init; } = Array.Empty<SketchRelationRecord>();
    public int ConstrainedStatus { get; init; }
    public string ConstrainedStatusName { get; init; } = "Unknown";
    public bool ErrorIsWarning { get; init; }
    public int ErrorCode { get; init; }

    /// <summary>A non-warning feature error was raised for any reason.</summary>
    public bool HasError => ErrorCode != 0 && !ErrorIsWarning;

    /// <summary>
    /// True when the sketch carries a problem — a broken/dangling reference, a non-zero error code
    /// or a bad solver state.
    /// </summary>
    public bool HasIssues { get; init; }
}

/// <summary>
/// Classifies a sketch feature's reference integrity from SolidWorks' own solver verdicts: which
/// relations are broken/dangling and how the sketch is defined. <see cref="Evaluate(ISketchRelationView)"/>
/// decides the grading from an already-read view; <see cref="ScanFeature"/> is the thin COM reader
/// that fills one in.
/// </summary>
public static class SketchReferenceIntegrity
{
    /// <summary>The index of a Broken/Dangling relation whose position in <c>GetRelations(0)</c> could not be matched.</summary>
    public const int UnmatchedRelationIndex = -1;

    private const int BrokenFilter = 6;
    private const int DanglingFilter = 1;

    /// <summary>The outcome for a feature that is not a sketch.</summary>
    public static SketchReferenceScan NotASketch { get; } = new() { IsSketch = false };

    /// <summary>The feature could not be scanned at all.</summary>
    public static SketchReferenceScan Unreadable { get; } = new() { IsSketch = false, ScanFailed = true };

    /// <summary>
    /// Grades a sketch's reference-integrity signal: a broken/dangling relation, a non-zero error
    /// code, or an over-constrained, unsolved or invalid solver state is an issue.
    /// </summary>
    public static SketchReferenceScan Evaluate(ISketchRelationView view)
        => Evaluate(view, scanFailed: false);

    /// <summary>
    /// Grades a sketch's reference-integrity signal with the scan's completeness rider:
    /// <paramref name="scanFailed"/> sets <see cref="SketchReferenceScan.ScanFailed"/> without
    /// disturbing the verdict.
    /// </summary>
    public static SketchReferenceScan Evaluate(ISketchRelationView view, bool scanFailed)
    {
        // A null view throws; only ScanFeature's own reads are turned into Unreadable.
        ArgumentNullException.ThrowIfNull(view);

        // OverConstrained (4), NoSolution (5) and InvalidSolution (6) are bad solver states.
        bool unresolved = view.Broken.Count > 0 || view.Dangling.Count > 0;
        // Any non-zero code counts here, including a warning. HasError, by contrast, ignores
        // warnings.
        bool problem = view.ErrorCode != 0;
        // Only these three states count as issues. UnderConstrained, Unknown and AutosolveOff
        // leave HasIssues untouched.
        bool badSolve = view.ConstrainedStatus is 5 or 6 or 4;

        // HasIssues is fixed at build time from this view. It is never recomputed from the other
        // init properties later.
        return new SketchReferenceScan
        {
            IsSketch = true,
            ScanFailed = scanFailed,
            Broken = view.Broken,
            Dangling = view.Dangling,
            ConstrainedStatus = view.ConstrainedStatus,
            ConstrainedStatusName = MapConstrainedStatusName(view.ConstrainedStatus),
            ErrorCode = view.ErrorCode,
            ErrorIsWarning = view.ErrorIsWarning,
            HasIssues = unresolved || problem || badSolve,
        };
    }

    /// <summary>
    /// Reads a feature's sketch verdicts from SolidWorks. <c>null</c> or a non-sketch is
    /// <see cref="NotASketch"/>; a read that itself fails is <see cref="Unreadable"/> — a real sketch
    /// never reads as a clean one by accident.
    /// </summary>
    public static SketchReferenceScan ScanFeature(SolidWorks.Interop.sldworks.IFeature? feature)
    {
        if (feature is null)
        {
            return NotASketch;
        }

        SolidWorks.Interop.sldworks.ISketch? sketch;
        try
        {
            // A feature whose specific object is not an ISketch falls through as null and is
            // reported as NotASketch, not as a failure.
            sketch = feature.GetSpecificFeature2() as SolidWorks.Interop.sldworks.ISketch;
        }
        catch
        {
            return Unreadable; // specific-feature resolution itself failed — cannot confirm it is not a sketch
        }

        if (sketch is null)
        {
            return NotASketch;
        }

        try
        {
            var broken = new List<SketchRelationRecord>();
            var dangling = new List<SketchRelationRecord>();
            bool complete = false;
            SolidWorks.Interop.sldworks.ISketchRelationManager? relationManager;
            // The relation manager read is guarded separately, so a sketch still gets its status
            // and error code graded.
            try { relationManager = sketch.RelationManager; }
            catch { relationManager = null; }

            if (relationManager is null)
            {
                complete = true;
            }
            else
            {
                // Ordinals come from the unfiltered list before the filtered reads, so every
                // broken or dangling relation is placed against the same full read.
                var ordinals = ReadRelationOrdinals(relationManager, out bool ordinalsRead);
                complete |= !ordinalsRead;

                // Both passes build Index-less records first, then one PositionsOf call
                // re-emits them in order with their positions.
                var orphaned = new List<OrphanedRelation>();
                complete |= !ReadRelationsForFilter(relationManager, BrokenFilter, "Broken", broken, orphaned);
                complete |= !ReadRelationsForFilter(relationManager, DanglingFilter, "Dangling", dangling, orphaned);
                // Broken entries come before dangling ones in the orphan list, so each position
                // lines up with its record by list index. A null signature maps to -1.
                var positions = ordinals.PositionsOf(orphaned.Select(relation => relation.Signature).ToList());
                for (int index = 0; index < orphaned.Count; index++)
                {
                    // The record is re-emitted with its position into its own sink (broken or
                    // dangling), so each list keeps the order it was read in.
                    orphaned[index].Sink.Add(orphaned[index].Record with { Index = positions[index] });
                }
            }

            // The status stays 0 when the read fails, and 0 maps to "status_0", never to a bad
            // solver state.
            int status = 0;
            try { status = sketch.GetConstrainedStatus(); }
            catch { complete = true; } // status unreadable

            bool errIsWarning = false;
            int errCode = 0;
            // errIsWarning is only meaningful when the call returns; on a throw both values keep
            // their defaults.
            try { errCode = feature.GetErrorCode2(out errIsWarning); }
            catch { complete = true; } // error code unreadable

            return Evaluate(new RelationView(broken, dangling, status, errCode, errIsWarning), complete);
        }
        catch
        {
            return Unreadable;
        }
    }

    /// <summary>Resolves a feature by name, then scans it.</summary>
    public static SketchReferenceScan ScanFeatureByName(SolidWorks.Interop.sldworks.IModelDoc2 doc, string featureName)
        => ScanFeature(FeatureLookup.ByName(doc, featureName));

    /// <summary>
    /// Reads <c>GetRelations</c>(<paramref name="filter"/>) and queues each relation, tagged with
    /// <paramref name="label"/>, for <paramref name="sink"/>. A relation type that will not read is
    /// kept as -1. Returns false when the list itself could not be read.
    /// </summary>
    private static bool ReadRelationsForFilter(SolidWorks.Interop.sldworks.ISketchRelationManager rm, int filter, string label, List<SketchRelationRecord> sink, List<OrphanedRelation> orphaned)
    {
        object? raw;
        try { raw = rm.GetRelations(filter); }
        catch { return false; } // partial read — surfaced as ScanFailed, never as a healthy sketch

        if (raw is not object[] relations)
        {
            // A null return is taken as an empty list and the pass counts as read; any other
            // non-array shape returns false.
            return raw is null; // a non-array return is an unreadable shape, not "no relations"
        }

        foreach (var entry in relations)
        {
            // A non-relation entry is dropped and does not reach the sink.
            if (entry is not SolidWorks.Interop.sldworks.ISketchRelation relation)
            {
                continue;
            }

            int type = -1;
            // If the type will not read, it stays -1 and maps to "constraint_-1".
            try { type = relation.GetRelationType(); } catch { }
            // The record is built Index-less; the caller re-emits it with its position via PositionsOf.
            orphaned.Add(new OrphanedRelation(
                SketchRelationSignature.Of(relation),
                new SketchRelationRecord(
                    SketchReferenceIntegrity.UnmatchedRelationIndex,
                    label,
                    type,
                    MapConstraintTypeName(type)) { Entities = DescribeBoundEntities(relation) },
                sink));
        }

        return true;
    }

    /// <summary>
    /// Records the signature of every relation of <c>GetRelations(0)</c> in read order, so
    /// <see cref="SketchRelationOrdinals.PositionsOf"/> can place each broken/dangling relation.
    /// <paramref name="allRelationsRead"/> reports whether the list read cleanly.
    /// </summary>
    private static SketchRelationOrdinals ReadRelationOrdinals(SolidWorks.Interop.sldworks.ISketchRelationManager rm, out bool allRelationsRead)
    {
        allRelationsRead = false;
        var ordinals = new SketchRelationOrdinals();

        object? raw;
        try { raw = rm.GetRelations(0); }
        catch { return ordinals; } // no ordinal mapping — the caller leaves Index at -1

        // A null return is an empty but clean read; any other non-array shape leaves
        // allRelationsRead false.
        if (raw is not object[] relations)
        {
            allRelationsRead = raw is null;
            return ordinals;
        }

        foreach (var entry in relations)
        {
            if (entry is SolidWorks.Interop.sldworks.ISketchRelation relation)
            {
                // Non-relation entries are skipped without advancing the ordinal, so positions
                // count ISketchRelation entries only.
                ordinals.RecordNext(SketchRelationSignature.Of(relation));
            }
        }

        allRelationsRead = true;
        return ordinals;
    }

    /// <summary>
    /// The bound entities of a relation as a list of short labels, in the relation's own order.
    /// Segments read by name; points as a position. Construction geometry is flagged. Any entity
    /// that will not describe itself is skipped.
    /// </summary>
    private static IReadOnlyList<string> DescribeBoundEntities(SolidWorks.Interop.sldworks.ISketchRelation rel)
    {
        object? raw;
        try { raw = rel.GetEntities(); }
        catch { return Array.Empty<string>(); } // a broken relation may have no readable operands

        if (raw is not object[] entities || entities.Length == 0)
        {
            return Array.Empty<string>();
        }

        var labels = new List<string>(entities.Length);
        foreach (var entity in entities)
        {
            // Describe returns "" for anything it cannot label, and those blanks are dropped here.
            // The result can therefore be shorter than the entity array.
            string label = SketchRelationEntityLabel.Describe(entity);
            if (!string.IsNullOrWhiteSpace(label))
            {
                labels.Add(label);
            }
        }

        return labels;
    }

    /// <summary>
    /// Maps a swSketchConstrainedStatus_e value to its stable name. A COM library update can reorder
    /// or add values, so an unrecognised value is kept visible as <c>status_{value}</c> rather than
    /// erased to Unknown or refolded.
    /// </summary>
    public static string MapConstrainedStatusName(int status) => status switch
    {
        1 => "Unknown",
        2 => "UnderConstrained",
        3 => "FullyConstrained",
        4 => "OverConstrained",
        5 => "NoSolution",
        6 => "InvalidSolution",
        7 => "AutosolveOff",
        _ => $"status_{status}"
    };

    /// <summary>
    /// Maps a swSketchRelationType_e value to its stable name. Only a fixed set is recognised;
    /// everything else is kept as <c>constraint_{value}</c> so a version drift in the enum stays
    /// visible instead of reading as a known type.
    /// </summary>
    public static string MapConstraintTypeName(int relType) => relType switch
    {
        4 => "Horizontal",
        5 => "Vertical",
        9 => "Coincident",
        10 => "Concentric",
        6 => "Tangent",
        7 => "Parallel",
        8 => "Perpendicular",
        27 => "Collinear",
        14 => "Equal",
        11 => "Symmetric",
        12 => "Midpoint",
        40 => "Pierce",
        13 => "Intersection",
        17 => "Fixed",
        1 => "Distance",
        2 => "Angle",
        3 => "Radius",
        15 => "Diameter",
        32 => "UseEdge",
        16 => "OffsetEdge",
        _ => $"constraint_{relType}"
    };

    private sealed record RelationView(
        IReadOnlyList<SketchRelationRecord> Broken,
        IReadOnlyList<SketchRelationRecord> Dangling,
        int ConstrainedStatus,
        int ErrorCode,
        bool ErrorIsWarning) : ISketchRelationView;

    /// <summary>
    /// The entry pairs the record with the sink list it belongs in, so one PositionsOf call can
    /// serve both filters.
    /// </summary>
    private sealed record OrphanedRelation(string Signature, SketchRelationRecord Record, List<SketchRelationRecord> Sink);
}
