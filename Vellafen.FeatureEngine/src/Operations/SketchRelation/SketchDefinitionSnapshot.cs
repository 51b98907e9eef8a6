using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// A record of what a sketch's definition is before a verb changes it
/// — its relations and its dimensions, read one at a time.
/// </summary>
internal sealed class SketchDefinitionSnapshot {
    private readonly IReadOnlyList<RecordedRelation> _relations;
    private readonly IReadOnlyList<string> _dimensions;

    private SketchDefinitionSnapshot(
        IReadOnlyList<RecordedRelation> relations,
        IReadOnlyList<string> dimensions) {
        _relations = relations;
        _dimensions = dimensions;
    }

    /// <summary>
    /// Reads the sketch's relations and its dimensions, or returns
    /// <c>null</c> when either cannot be read back whole.
    /// </summary>
    internal static SketchDefinitionSnapshot? Take(ISketch sketch) {
        var relations = ReadRelations(sketch);
        // Dimensions are read only when the relations read back whole, so a failed relation read
        // never costs a dimension walk, and a null from either one returns no snapshot.
        var dimensions = relations is not null ? ReadDimensions(sketch) : null;
        if (dimensions is null)
            return null;

        // Only the recorded relations and the dimension names are kept. Live handles are read
        // again at restore time, because the sketch they came from will have changed by then.
        return new SketchDefinitionSnapshot(
            relations!.Select(r => r.Recorded).ToList(),
            dimensions.Select(d => d.Name).ToList());
    }

    /// <summary>
    /// Puts the sketch back to what this records: relations a step
    /// added are deleted, relations a step replaced are rebuilt, and
    /// dimensions a step added are deleted.
    /// </summary>
    /// <remarks>
    /// Each part is what SolidWorks will do for it: a relation has a
    /// delete of its own and an add by its constraint name, while a
    /// dimension can only be deleted. A retype therefore restores only
    /// the relation, by adding it back atop the dimension it left, and
    /// that dimension is reported rather than deleted.
    /// </remarks>
    internal SketchRestore RestoreOnto(IModelDoc2 doc, ISketch sketch) {
        var notRestored = new List<string>();
        // Dimensions are deleted first. Relations are then read again after each stage, so later
        // stages see the sketch as the earlier ones left it and not as it was on entry.
        int dimensionsRemoved = RemoveAddedDimensions(doc, sketch, notRestored);
        int relationsRemoved = RemoveAddedRelations(sketch, notRestored);
        int relationsAdded = PutBackLostRelations(doc, sketch, notRestored);
        Try(() => doc.ClearSelection2(true));

        // The final comparison runs only when every stage reported success, since a sketch with
        // recorded failures is already known not to match.
        if (notRestored.Count == 0 && !MatchesNow(sketch))
            notRestored.Add("the relations and dimensions read back differently after the restore");

        return new SketchRestore(
            dimensionsRemoved, relationsRemoved, relationsAdded, notRestored);
    }

    private int RemoveAddedDimensions(
        IModelDoc2 doc, ISketch sketch, List<string> notRestored) {
        var now = ReadDimensions(sketch);
        if (now is null) {
            notRestored.Add("the sketch's dimensions could not be read back");
            return 0;
        }

        var found = SignatureDifference.Between(
            _dimensions, now.Select(d => d.Name).ToList());

        // A lost dimension cannot be added back, so it is only reported.
        foreach (var index in found.Lost)
            notRestored.Add($"the dimension {_dimensions[index]} is gone");

        int removed = 0;
        foreach (var index in found.Added) {
            var dimension = now[index];
            // The selection is cleared before each dimension so that the delete acts on this
            // annotation alone and not on anything selected earlier.
            if (Try(() => doc.ClearSelection2(true))
                && Try(() => dimension.Handle.GetAnnotation() is IAnnotation annotation
                             && annotation.Select3(false, null))
                && Try(() => doc.Extension.DeleteSelection2(2))) {
                removed++;
                continue;
            }
            notRestored.Add($"the added dimension {dimension.Name}");
        }

        return removed;
    }

    private int RemoveAddedRelations(ISketch sketch, List<string> notRestored) {
        var now = ReadRelations(sketch);
        // Without both a fresh read and the relation manager, no added relation can be identified
        // or deleted, so nothing is attempted.
        if (now is null || SketchRelationList.Manager(sketch) is not { } manager) {
            notRestored.Add("the sketch's relations could not be read back");
            return 0;
        }

        var found = SignatureDifference.Between(
            Signatures(_relations), Signatures(now.Select(r => r.Recorded)));

        int removed = 0;
        foreach (var index in found.Added) {
            var relation = now[index];
            if (Try(() => manager.DeleteRelation(relation.Handle)))
                removed++;
            else
                notRestored.Add($"the added {Named(relation.Recorded)} relation");
        }

        return removed;
    }

    private int PutBackLostRelations(IModelDoc2 doc, ISketch sketch, List<string> notRestored) {
        var now = ReadRelations(sketch);
        // When the read fails here, the removal stage has already added the failure message, so
        // nothing more is reported.
        if (now is null)
            return 0;

        var found = SignatureDifference.Between(
            Signatures(_relations), Signatures(now.Select(r => r.Recorded)));

        int added = 0;
        foreach (var index in found.Lost) {
            var relation = _relations[index];
            var constraint = SketchRelationCatalog.ConstraintStringFor(relation.Type);
            // A relation type with no constraint string, or one whose entities cannot all be
            // selected, cannot be rebuilt, so it is reported as not restored.
            if (constraint is not null
                && SelectAll(doc, relation.Entities)
                && Try(() => doc.SketchAddConstraints(constraint))) {
                added++;
                continue;
            }
            notRestored.Add($"the {Named(relation)} relation it replaced");
        }

        return added;
    }

    private bool MatchesNow(ISketch sketch) {
        var now = ReadRelations(sketch);
        if (now is null)
            return false;

        var dimensions = ReadDimensions(sketch);
        if (dimensions is null)
            return false;

        return SignatureDifference.Between(
                   Signatures(_relations), Signatures(now.Select(r => r.Recorded))).None
               && SignatureDifference.Between(
                   _dimensions, dimensions.Select(d => d.Name).ToList()).None;
    }

    private static List<HeldRelation>? ReadRelations(ISketch sketch) {
        var held = SketchRelationList.Read(sketch, 0);
        if (held is null)
            return null;

        var relations = new List<HeldRelation>(held.Count);
        foreach (var relation in held) {
            // Any relation whose type, entities or signature cannot be read makes the whole read
            // null. This keeps a partial list from showing up as relations added or lost.
            if (SketchRelationList.TypeOf(relation) is not { } type
                || SketchRelationList.EntitiesOf(relation) is not { } entities
                || SketchRelationSignature.Of(type, entities) is not { } signature)
                return null;

            relations.Add(new HeldRelation(
                relation, new RecordedRelation(type, signature, entities)));
        }

        return relations;
    }

    private static List<HeldDimension>? ReadDimensions(ISketch sketch) {
        // Display dimensions are reached through the sketch's feature, so a sketch that is not an
        // IFeature has no readable dimensions.
        if (sketch is not IFeature feature)
            return null;

        var dimensions = new List<HeldDimension>();
        try {
            object? current = feature.GetFirstDisplayDimension();
            while (current is IDisplayDimension dimension) {
                dimensions.Add(new HeldDimension(dimension, dimension.GetNameForSelection()));
                current = feature.GetNextDisplayDimension(dimension);
            }
        } catch (ExternalException) {
            return null;
        } catch (InvalidComObjectException) {
            return null;
        }

        return dimensions;
    }

    private static bool SelectAll(IModelDoc2 doc, object[] entities) {
        // With an empty entity list, no constraint could attach to anything, so it fails. Clearing
        // first means only these entities are selected.
        if (entities.Length == 0 || !Try(() => doc.ClearSelection2(true)))
            return false;

        // The first entity replaces the selection and later ones append. For entities A, B and C
        // the append flags run false, true, true. Any type other than a segment or a point fails
        // the whole group.
        return entities.Select((entity, index) => Try(() => entity switch {
            ISketchSegment segment => segment.Select4(index > 0, null),
            ISketchPoint point => point.Select4(index > 0, null),
            _ => false,
        })).All(selected => selected);
    }

    private static IReadOnlyList<string> Signatures(IEnumerable<RecordedRelation> relations) {
        return relations.Select(r => r.Signature).ToList();
    }

    private static string Named(RecordedRelation relation) {
        return SketchReferenceIntegrity.MapConstraintTypeName(relation.Type);
    }

    /// <summary>
    /// Whether the call turned out as hoped — a boolean it returned, or
    /// one it did not carry because SolidWorks declared it without a
    /// return.
    /// </summary>
    private static bool Try(Func<bool> call) {
        try {
            return call();
        } catch (ExternalException) {
            return false;
        } catch (InvalidComObjectException) {
            return false;
        }
    }

    /// <inheritdoc cref="Try(Func{bool})"/>
    private static bool Try(Action call) {
        // The action counts as a success when it returns without throwing.
        return Try(() => { call(); return true; });
    }

    /// <param name="Type">
    /// The relation's <c>swSketchRelationType_e</c>.
    /// </param>
    /// <param name="Signature">
    /// The relation's signature, compared against the snapshot.
    /// </param>
    /// <param name="Entities">The related entities, selectable as one group.</param>
    private readonly record struct RecordedRelation(int Type, string Signature, object[] Entities);

    private readonly record struct HeldRelation(SolidWorks.Interop.sldworks.SketchRelation Handle, RecordedRelation Recorded);

    private readonly record struct HeldDimension(IDisplayDimension Handle, string Name);
}
