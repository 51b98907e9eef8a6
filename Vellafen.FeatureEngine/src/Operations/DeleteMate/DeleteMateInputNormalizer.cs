/*
 * Turns delete_mate input JSON into a DeleteMateSpec or a validation failure. It rejects blank
 * input, unparsable JSON and non-object roots, then takes the mate name from the first recognised
 * key holding a non-blank identifier.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.DeleteMate;

/// <summary>Parses the <c>delete_mate</c> input JSON into <see cref="DeleteMateSpec"/>.</summary>
public static class DeleteMateInputNormalizer
{
    /// <summary>
    /// Extends the shared feature-name key set with the mate-specific spellings matename, mate_name
    /// and mate.
    /// </summary>
    private static readonly FrozenSet<string> MateNameKeys =
        FeatureNameReader.Extend("matename", "mate_name", "mate");

    public static (DeleteMateSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        const string M = "delete_mate";

        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                $"{M} received empty input. Required: mateName (e.g. \"Concentric1\")."));
        }

        if (!ToolInputDocument.TryParse(inputJson, M, out JsonDocument? doc, out OperationResult? failure))
            return (null, failure);

        // Disposes the parsed document on every return path inside this block.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, OperationResult.ValidationFailed($"{M} input must be a JSON object."));

            string? mateName = null;
            foreach (JsonProperty p in root.EnumerateObject())
            {
                // The first matching key with a non-blank value wins and later ones are skipped.
                // For example, {"mate":" Concentric1 ","mate_name":"Coincident2"} yields
                // "Concentric1" after trimming.
                if (mateName == null
                    && MateNameKeys.Contains(p.Name)
                    && JsonScalarReader.TryReadIdentifier(p.Value, out string? value)
                    && !string.IsNullOrWhiteSpace(value))
                {
                    mateName = value.Trim();
                }
            }

            // Also reached when no key matched, or when every matching key held a blank or
            // non-identifier value.
            if (string.IsNullOrWhiteSpace(mateName))
            {
                return (null, OperationResult.ValidationFailed(
                    $"{M}: mateName is required (e.g. \"Concentric1\"). Use get_mate_details or list_mates to find "
                    + "the exact mate name."));
            }

            return (new DeleteMateSpec { MateName = mateName }, null);
        }
    }
}
