/*
 * Combines a part's solid bodies with a boolean after two checks: an open document, and a Part
 * with at least two solid bodies. It then reads the bodies again and maps the requested names onto
 * the names the part reports. It runs BodyBooleanEngine with the resolved main name and tool
 * bodies. Its outcome becomes a result with warnings, counts and a receipt whose readback compares
 * the expected and actual solid body counts.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// Combines the solid bodies of a part: add (union), subtract (difference) or common (intersection).
/// The part must contain at least two solid bodies.
/// </summary>
public sealed class CombineBodiesExecutor : FeatureOperatorBase<CombineBodiesSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, CombineBodiesSpec spec)
    {
        if (doc is null)
        {
            return PreconditionResult.Fail("No SolidWorks document is currently open.", "");
        }
        // Body boolean only exists on a Part document.
        if (!DocumentContext.IsPart(doc))
        {
            return PreconditionResult.Fail("combine_bodies requires an active Part document — bodies are combined inside one part, not across assembly components.",
                "Open the part (open_component_part in an assembly) and retry.");
        }
        // Goes through the same reader as the core step, so a part whose body enumeration throws
        // is reported here as having zero bodies.
        var bodies = ReadSolidBodies(doc);
        if (bodies.Count < 2)
        {
            return PreconditionResult.Fail($"{"combine_bodies"} needs at least 2 solid bodies; this part has {bodies.Count}. "
                                                      + "A single-body part is already one solid.",
                "Call list_bodies to confirm the body count before combining.");
        }
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, CombineBodiesSpec spec)
    {
        // Reads the bodies again instead of reusing the precondition's list. The names feed
        // TryResolveNames, and the pairs supply the IBody2 objects handed to the engine.
        var bodies = ReadSolidBodies(doc);
        if (!TryResolveNames(bodies.Select(static b => b.Name).ToList(), spec, out var mainName, out var toolNames, out var error))
        {
            return OperationResult.PreconditionFailed(error!, "Call list_bodies and pass the names exactly as it reports them.");
        }
        // Constructed before the boolean runs, so guard.Delta, read after it, spans the whole run.
        var guard = new FeatureCountGuard(doc);
        // First cannot throw here: every resolved name was taken from this same list. Ordinal
        // comparison is enough because the names already carry the part's own spelling.
        var toolBodies = toolNames.Select(n => bodies.First(b => string.Equals(b.Item1, n, StringComparison.Ordinal))).ToList();
        var outcome = BodyBooleanEngine.Run(doc, spec.Operation, mainName, toolBodies);
        if (!outcome.Success)
        {
            return OperationResult.SilentFailure(outcome.Failure + " " + outcome.Resolution);
        }
        // An empty string stands in as the feature name when the engine reports no created
        // feature.
        var featureName = outcome.CreatedFeatures.FirstOrDefault() ?? string.Empty;
        // With UntouchedTools ["B", "C"] the warning reads "B, C did not intersect the result and
        // were left in the part"; with only "B" it uses "was".
        string[] readbackWarnings = outcome.UntouchedTools.Count > 0
            ? [string.Join(", ", outcome.UntouchedTools) + " did not intersect the result and "
               + (outcome.UntouchedTools.Count == 1 ? "was" : "were") + " left in the part."]
            : [];
        var result = OperationResult.OkWithWarnings(featureName, readbackWarnings, guard.Delta)
            .WithDetail("solidBodyCount", outcome.SolidBodiesAfter)
            .WithDetail("bodiesConsumed", outcome.ConsumedBodies.Count)
            .WithDetail("createdFeatures", outcome.CreatedFeatures);
        // One id is passed both to the receipt and to the readback evidence, so the two can be
        // matched to the same mutation.
        var operationId = Guid.NewGuid().ToString("N");
        return CommittedParameterReadback.AttachReceipt(result, "combine_bodies",
            MutationIntentPolicy.Infer("combine_bodies"), null, featureName, operationId,
            CombineBodiesReadback.For(outcome, operationId, "combine_bodies"));
    }

    /// <summary>
    /// Resolves the main body and the set of bodies to combine against the part's real body
    /// names (case-insensitive), returning the names as the part reports them.
    /// </summary>
    internal static bool TryResolveNames(IReadOnlyList<string> available, CombineBodiesSpec spec,
        out string? mainName, out IReadOnlyList<string> toolNames, out string? error)
    {
        mainName = null;
        toolNames = Array.Empty<string>();
        error = null;

        // A blank main name leaves mainName null; the Add default later does not depend on it.
        if (!string.IsNullOrWhiteSpace(spec.MainBodyName))
        {
            mainName = available.FirstOrDefault(
                n => string.Equals(n, spec.MainBodyName, StringComparison.OrdinalIgnoreCase));
            if (mainName is null)
            {
                error = $"{"combine_bodies"}: no solid body named '{spec.MainBodyName}'. This part has: {List(available)}.";
                return false;
            }
        }

        // Each requested tool is matched case-insensitively, and the first name with no match
        // fails the whole call, listing the available names.
        if (spec.ToolBodyNames.Count > 0)
        {
            var resolved = new List<string>();
            foreach (var requested in spec.ToolBodyNames)
            {
                var match = available.FirstOrDefault(
                    n => string.Equals(n, requested, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    error = $"{"combine_bodies"}: no solid body named '{requested}'. This part has: {List(available)}.";
                    return false;
                }
                resolved.Add(match);
            }
            toolNames = resolved;
        }
        else
        {
            // No tool bodies named: every body except the main one; an add (union) takes
            // every body in the part.
            var keep = mainName!;
            // Given available ["A", "B", "C"] and main "a", Subtract or Common gives ["B", "C"],
            // while Add returns all three, the main body included.
            toolNames = spec.Operation == CombineOperation.Add
                ? available
                : available.Where(n => !string.Equals(n, keep, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Reached when, for example, a subtract names a main body that is the only body the part
        // has.
        if (toolNames.Count == 0)
        {
            error = "combine_bodies: no tool bodies to combine — the part has only the body named as main.";
            return false;
        }

        return true;
    }

    private static string List(IReadOnlyList<string> names)
        => string.Join(", ", names.Select(n => "'" + n + "'"));

    /// <summary>
    /// Snapshots the part's solid bodies as (name, body) pairs. The names are copied out now,
    /// so later body/feature changes cannot affect this comparison.
    /// </summary>
    private static IReadOnlyList<(string Name, IBody2 Body)> ReadSolidBodies(IModelDoc2 doc)
    {
        var result = new List<(string, IBody2)>();
        try
        {
            // A document that is not an IPartDoc yields an empty list rather than an error.
            if (doc is not IPartDoc part)
            {
                return result;
            }
            if (part.GetBodies2((int)swBodyType_e.swSolidBody, false) is not object[] arr)
            {
                return result;
            }
            foreach (var item in arr)
            {
                if (item is IBody2 body)
                {
                    // A body with a null name is stored under an empty string, so name matching
                    // never sees null.
                    result.Add((body.Name ?? string.Empty, body));
                }
            }
        }
        catch
        {
            // Non-fatal: a failed enumeration reads as zero bodies and the precondition
            // reports the requirement instead of proceeding blind.
        }
        return result;
    }
}
