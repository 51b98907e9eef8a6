using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Parses the <c>add_sketch_relation</c> input contract into a
/// <see cref="SketchRelationSpec"/>.
///
/// <para>The mutating tool adds one or more 2D constraints to an existing
/// sketch.  The sketch target may be named (<c>sketchName</c>) or explicit
/// (<c>sketchPid</c>), and the target entities come from the interactive
/// selection when no entity PIDs are supplied.</para>
///
/// <para>Two equivalent shapes are accepted — a single top-level relation:
/// <code>
/// { "sketchName": "Sketch1",
///   "relationType": "horizontal",
///   "entityPids": ["Edge1", "Line1"] }
/// </code>
/// or a batch under <c>relations</c> (aliases <c>constraints</c>,
/// <c>relationList</c>, <c>relation_list</c>), which additively constrains
/// several entities in one call:
/// <code>
/// { "sketchName": "Sketch1",
///   "relations": [
///     { "relationType": "horizontal", "entityPids": ["Edge1", "Line1"] },
///     { "relationType": "vertical", "entityPids": ["Edge2", "Line2"] }
///   ] }
/// </code></para>
///
/// <para>Key matching is ordinal-insensitive so casing mistakes from the
/// model do not reach the solver as silently ignored keys.</para>
/// </summary>
public static class SketchRelationInputNormalizer
{
    private static readonly string[] RelationTypeKeys =
    [
        "relationType", "relation_type", "relationtype", "relation",
        "constraint", "constraintType", "constraint_type", "type", "kind"
    ];

    private static readonly string[] RelationListKeys =
    [
        "relations", "constraints", "relationList", "relation_list"
    ];

    public static (SketchRelationSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "add_sketch_relation requires a JSON input object with 'relationType' and " +
                "'sketchName'."));

        if (!ToolInputDocument.TryParseElement(
                inputJson,
                "add_sketch_relation",
                out var element,
                out var error))
        {
            return (null, error);
        }

        (string? name, string? pid) = SketchModifyInputParser.ParseSketchTarget(element);
        (List<SketchRelationItem>? relations, IOperationResult? relationsError) = ParseRelationList(element);

        if (relationsError is not null)
            return (null, relationsError);

        // A missing or empty list key falls back to reading relationType and entityPids from the
        // top-level object itself.
        if (relations is null)
        {
            (SketchRelationItem? single, IOperationResult? singleError) = ParseSingleRelation(element);

            if (singleError is not null)
                return (null, singleError);

            // ParseSingleRelation returns a non-null item whenever it returns no error, so the
            // null-forgiving operator holds here.
            relations = [single!];
        }

        var spec = new SketchRelationSpec { SketchName = name, SketchPid = pid, Relations = relations };

        // Any relation carrying PIDs counts, so a batch where only some relations name entities
        // still passes this branch and reaches target validation.
        if (spec.TargetsEntitiesByPid)
        {
            IOperationResult? targetError = SketchModifyInputParser.ValidateSketchTarget(name, pid);

            if (targetError is not null)
                return (null, targetError);
        }
        else if (relations.Count > 1)
        {
            return (null, OperationResult.ValidationFailed(
                $"add_sketch_relation received {relations.Count} relations but no entityPids. " +
                "Only ONE relation can be applied to the current selection; give each batched relation its own " +
                "entityPids from get_sketch_introspection."));
        }

        return (spec, null);
    }

    /// <summary>
    /// Returns the parsed relation list, or <c>null</c> when the document
    /// carries no list key (the caller then falls back to the top-level
    /// single-relation shape).
    /// </summary>
    private static (List<SketchRelationItem>? Items, IOperationResult? Error) ParseRelationList(JsonElement root)
    {
        // The first matching list key wins; a second alias such as "constraints" alongside
        // "relations" is never read.
        foreach (var property in OptionalJsonValue.SuppliedProperties(root))
        {
            if (!RelationListKeys.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            // A non-array value is rejected rather than falling back, so a mistyped list does not
            // silently become a single relation.
            if (property.Value.ValueKind != JsonValueKind.Array)
                return (null, OperationResult.ValidationFailed(
                    $"'{property.Name}' must be an array of {{relationType, entityPids}} objects."));

            var items = new List<SketchRelationItem>();

            foreach (var entry in property.Value.EnumerateArray())
            {
                // One bad entry fails the whole batch; nothing from a partially valid list is
                // returned.
                if (entry.ValueKind != JsonValueKind.Object)
                    return (null, OperationResult.ValidationFailed(
                        $"Each entry of '{property.Name}' must be an object with relationType and entityPids."));

                (SketchRelationItem? item, IOperationResult? itemError) = ParseSingleRelation(entry);

                if (itemError is not null)
                    return (null, itemError);

                items.Add(item!);
            }

            // An empty list defers to the top-level single-relation shape.
            return items.Count == 0 ? (null, null) : (items, null);
        }

        return (null, null);
    }

    private static (SketchRelationItem? Item, IOperationResult? Error) ParseSingleRelation(JsonElement element)
    {
        string? rawType = ReadFirstString(element, RelationTypeKeys);

        if (string.IsNullOrWhiteSpace(rawType))
            return (null, OperationResult.ValidationFailed(
                "add_sketch_relation requires 'relationType'. " +
                $"Valid types: {SketchRelationCatalog.ValidTypesList}."));

        if (!SketchRelationCatalog.TryResolve(rawType, out var wireName, out var constraintString))
            return (null, OperationResult.ValidationFailed(
                $"Unknown relationType '{rawType}'. " +
                $"Valid types: {SketchRelationCatalog.ValidTypesList}."));

        IReadOnlyList<string> pids = SketchModifyInputParser.ParseSegmentPids(
            element,
            required: false,
            exactCount: null);

        int expected = SketchRelationCatalog.EntityCountFor(wireName);

        // An empty PID list is allowed for any arity and means "use the current selection";
        // otherwise the count must match exactly, e.g. 3 PIDs for a two-entity relation are
        // rejected.
        if (pids.Count > 0 && pids.Count != expected)
            return (null, OperationResult.ValidationFailed(
                $"relationType='{wireName}' constrains exactly {expected} entit{(expected == 1 ? "y" : "ies")}, " +
                $"but {pids.Count} entityPids were sent. {SketchRelationCatalog.ArityGuidance} " +
                "Omit entityPids to use whatever is already selected in the open sketch."));

        return (
            new SketchRelationItem
            {
                RelationType = wireName,
                ConstraintString = constraintString,
                EntityPids = pids
            },
            null);
    }

    private static string? ReadFirstString(JsonElement root, string[] keys)
    {
        // Properties are scanned in document order, not key order, so the first supplied alias in
        // the JSON wins, e.g. "type" before "relationType" if it appears earlier.
        foreach (var property in root.EnumerateObject())
        {
            foreach (string key in keys)
            {
                if (!string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                string? value = SketchModifyInputParser.ReadIdentifier(property.Value)?.Trim();

                // Blank values are skipped so a later alias with a real value can still be used.
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }

        return null;
    }
}
