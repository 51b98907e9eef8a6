/*
 * Turns the raw JSON text of a delete_sketch_relation call into a DeleteSketchRelationSpec or a
 * validation failure. Parse runs its checks in order: the input is present and parses, a sketch
 * target is given, and the index list is non-empty, non-negative and within the batch limit. The
 * first check that fails returns, and the later ones are not run. The indexes and the optional
 * type confirmation are each gathered from several accepted key spellings, matched
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Normalizes delete_sketch_relation input: the sketch the relations belong to, and
/// the indexes of the relations to remove.
/// </summary>
public static class DeleteSketchRelationInputNormalizer
{
    /// <summary>
    /// Largest batch one delete_sketch_relation call removes. Anything longer is
    /// refused up front, before the sketch is opened.
    /// </summary>
    public const int MaxRelationsPerCall = 32;

    /// <summary>
    /// Exactly one side of the returned pair is non-null: the spec with a null error, or a null
    /// spec with the failure.
    /// </summary>
    public static (DeleteSketchRelationSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "delete_sketch_relation requires a JSON input object with 'sketchName' and " +
                "'relationIndexes'."));

        if (!ToolInputDocument.TryParseElement(inputJson, "delete_sketch_relation", out var root, out var error))
            return (null, error);

        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);
        // ValidateSketchTarget returns a failure result when the target is unusable and null
        // otherwise, so a non-null value here is the error to return, not a spec.
        var spec = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (spec != null) return (null, spec);

        var indexes = ReadIndexes(root);
        // A missing index key, or one whose values cannot be read as integers, leaves the list
        // empty and lands here.
        if (indexes.Count == 0)
            return (null, OperationResult.ValidationFailed(
                "delete_sketch_relation requires relationIndexes — the index[] values " +
                "get_sketch_introspection publishes in relations[], or check_references in " +
                "broken[]/dangling[]. Read the sketch first and name the relation you mean."));

        if (indexes.Any(index => index < 0))
            return (null, OperationResult.ValidationFailed(
                "delete_sketch_relation: a relation index is a position in the sketch's relation " +
                "list and is never negative. Received: " + string.Join(", ", indexes)));

        // The limit is checked after duplicates are dropped, so forty copies of index 3 count as
        // one index and pass.
        if (indexes.Count > MaxRelationsPerCall)
            return (null, OperationResult.ValidationFailed(
                $"delete_sketch_relation removes at most {MaxRelationsPerCall} relations in one " +
                $"call; {indexes.Count} were sent. Split the call, re-reading the sketch between them — " +
                "every removal renumbers the list."));

        // Optional. A null value leaves the executor's type confirmation switched off.
        var expectedRelationType = ReadExpectedType(root);

        return (new DeleteSketchRelationSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            RelationIndexes = indexes,
            ExpectedRelationType = expectedRelationType,
        }, null);
    }

    /// <summary>
    /// If several of these keys appear in one object, their values are merged into one list in
    /// property order.
    /// </summary>
    private static readonly string[] IndexKeys = new[]
    {
        "relationIndexes", "relation_indexes", "relationIndices", "relationIndex",
        "relation_index", "indexes", "index",
    };

    private static readonly string[] TypeKeys = new[]
    {
        "relationType", "relation_type", "relationTypeName", "relation_type_name",
        "expectedRelationType",
    };

    /// <summary>
    /// Reads the target list. A single integer is accepted as a batch of one, since
    /// a caller who flattens a one-element list has not changed what it means.
    /// Duplicates are read once.
    /// </summary>
    private static IReadOnlyList<int> ReadIndexes(JsonElement root)
    {
        var indexes = new List<int>();

        foreach (var property in root.EnumerateObject())
        {
            if (!IndexKeys.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                // Items TryReadInt cannot read are skipped, and repeats keep only their first
                // position. For example, [2, 5, 2] yields [2, 5], which is also the order the
                // executor deletes in.
                foreach (var item in property.Value.EnumerateArray())
                    if (JsonScalarReader.TryReadInt(item) is { } fromItem && !indexes.Contains(fromItem))
                        indexes.Add(fromItem);
            }
            else if (JsonScalarReader.TryReadInt(property.Value) is { } single && !indexes.Contains(single))
            {
                indexes.Add(single);
            }
        }

        return indexes;
    }

    private static string? ReadExpectedType(JsonElement root)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!TypeKeys.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            // The first matching key with a non-blank value wins. A blank or unreadable value
            // falls through to the next matching key.
            var value = SketchModifyInputParser.ReadIdentifier(property.Value)?.Trim();
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }

        return null;
    }
}
