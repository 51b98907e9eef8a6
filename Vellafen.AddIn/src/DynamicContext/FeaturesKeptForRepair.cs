using System;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The flagged features the edit gate wants left in place, recorded across tool calls.
/// </summary>
internal static class FeaturesKeptForRepair
{
    /// <summary>
    /// Adds the names a tool result listed under <c>retainedForRepair</c>.
    /// Absent from every other shape, so calling it unconditionally is safe.
    /// </summary>
    internal static void NoteFailedCall(LoopExecutionContext ctx, JsonElement root)
    {
        // Results without an object root or a retainedForRepair array add nothing, which is why
        // every tool result can be passed here.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("retainedForRepair", out JsonElement kept)
            || kept.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement name in kept.EnumerateArray())
        {
            // Non-string and empty entries are skipped; repeats add nothing new if Gate's
            // collection is a set, as RemoveWhere suggests.
            if (name.ValueKind == JsonValueKind.String && name.GetString() is { Length: > 0 } value)
            {
                ctx.Gate.FeaturesKeptForRepair.Add(value);
            }
        }
    }

    /// <summary>
    /// A feature built later clears every kept feature.
    /// </summary>
    internal static void NoteLaterFeatureBuilt(LoopExecutionContext ctx) =>
        ctx.Gate.FeaturesKeptForRepair.Clear();

    /// <summary>
    /// Forgets a kept feature once it has been removed from the model.
    /// </summary>
    internal static void NoteRemoved(LoopExecutionContext ctx, string name) =>
        ctx.Gate.FeaturesKeptForRepair.RemoveWhere(
            kept => FeatureNameNormalizer.SameFeature(kept, name));

    /// <summary>
    /// True when the upcoming call undoes the last step or deletes a kept feature.
    /// </summary>
    internal static bool IsUndoOf(
        LoopExecutionContext ctx,
        string toolName,
        System.Collections.Generic.IReadOnlyDictionary<string, object> input)
    {
        // With nothing kept, neither a revert nor a delete counts as an undo.
        if (ctx.Gate.FeaturesKeptForRepair.Count == 0)
        {
            return false;
        }

        // A revert counts as an undo whatever the last step was, as long as at least one feature
        // is kept.
        if (string.Equals(toolName, "revert_last_step", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Deleting a kept feature is the other way out.
        if (string.Equals(toolName, "delete_feature", StringComparison.OrdinalIgnoreCase))
        {
            string? deleteTarget = ToolPayloadReader.ReadDeleteTargetName(input);
            // A delete with no readable target name is never an undo.
            return deleteTarget is { Length: > 0 }
                && System.Linq.Enumerable.Any(
                    ctx.Gate.FeaturesKeptForRepair,
                    kept => FeatureNameNormalizer.SameFeature(kept, deleteTarget));
        }

        return false;
    }
}
