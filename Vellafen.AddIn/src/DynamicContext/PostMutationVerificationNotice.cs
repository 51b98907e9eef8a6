using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Writes the host's own verification readings into a mutating call's
/// result: the readings taken after the call under
/// <c>postMutationVerification</c>, and the snapshot taken before it under
/// <c>preMutationState</c>. Empty evidence leaves the result unchanged.
/// </summary>
internal static class PostMutationVerificationNotice
{
    /// <summary>
    /// Attach the captured readings under the standard key, with a note that
    /// names the direction and the superseding rule.
    /// </summary>
    internal static string AttachEvidence(
        string resultJson,
        IReadOnlyDictionary<string, string> evidence,
        IReadOnlyList<VerificationEvidence> readings)
    {
        // No evidence means no block at all, not an empty one.
        if (evidence.Count == 0)
        {
            return resultJson;
        }

        return Write(resultJson,
                     VerdictOf(readings, evidence.Keys)
                     + " Only the NEWEST postMutationVerification block for this document reflects it as it stands now; earlier ones for the same document describe states that later changes have superseded.",
                     JsonSerializer.SerializeToNode(
                         evidence.ToDictionary(
                             kv => kv.Key,
                             kv => ParseOrRaw(kv.Value))));
    }

    /// <summary>
    /// The direction of the block — one judgement for the whole block, made
    /// only over readings from probes that ran.
    /// </summary>
    internal static string VerdictOf(
        IReadOnlyList<VerificationEvidence> readings,
        IEnumerable<string> probesThatRan)
    {
        // Direction speaks only over the probes that actually ran.
        var ran = new HashSet<string>(probesThatRan, StringComparer.OrdinalIgnoreCase);
        // Only readings whose source ran are judged, matched case-insensitively, so stale readings
        // from other probes cannot sway the verdict.
        var relevant = readings.Where(reading => ran.Contains(reading.Source)).ToList();
        // Contradiction is checked first, so one contradicting reading outweighs any number that
        // corroborate.
        if (relevant.Exists(reading => reading.ContradictsExpected))
        {
            return "RAN AFTER THIS CALL — the host read the model with this change applied and it "
                   + "CONTRADICTS what this call reported (see the readings). Do not build on it: "
                   + "revert_last_step and redo it, or repair it.";
        }

        if (relevant.Exists(reading => reading.CorroboratesIndependently))
        {
            return "RAN AFTER THIS CALL — the host read the model with this change applied and it "
                   + "agrees with what this call reported. Report the result: do NOT call "
                   + NameProbesAlreadyRun(ran) + " again to re-confirm the same change.";
        }

        // Readings that neither contradict nor corroborate leave the change unverified rather than
        // passed.
        return "RAN AFTER THIS CALL — the host read the model with this change applied, but no "
               + "reading confirmed what this call reported, so the change is NOT verified. Judge "
               + "it from the readings before relying on it.";
    }

    /// <summary>
    /// Name the probes the host already ran for this call.
    /// </summary>
    private static string NameProbesAlreadyRun(IEnumerable<string> probes)
    {
        // Ordinal sort keeps the named list stable across runs, e.g. {b, a, c} reads "a, b or c".
        var names = probes.OrderBy(name => name, StringComparer.Ordinal).ToList();
        return names.Count switch
        {
            0 => "them",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " or " + names[^1],
        };
    }

    /// <summary>
    /// Place the block on the call's own result object. A result that is not
    /// a JSON object is returned unchanged.
    /// </summary>
    private static string Write(string resultJson, string note, JsonNode? probes)
    {
        // Empty or whitespace results are passed through untouched rather than parsed.
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return resultJson;
        }

        try
        {
            // Arrays and scalars have nowhere to hang a key, so they are returned as they came.
            if (JsonNode.Parse(resultJson) is not JsonObject root)
            {
                return resultJson;
            }

            // Overwrites any existing postMutationVerification key on the result.
            root["postMutationVerification"] = new JsonObject
            {
                ["note"] = note,
                ["takenRelativeToThisCall"] = "after",
                ["probes"] = probes,
            };

            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return resultJson;
        }
    }

    /// <summary>
    /// Attach the probes the host ran before this call as a baseline snapshot,
    /// then clear them.
    /// </summary>
    internal static string AttachPreMutationState(
        LoopExecutionContext ctx, string resultJson)
    {
        if (ctx.Gate.AutoVerificationProbeResults.Count == 0)
        {
            return resultJson;
        }

        // Screenshots stay out of the baseline.
        var probes = ctx.Gate.AutoVerificationProbeResults
            .Where(kv => !string.Equals(kv.Key, "capture_model_screenshot", StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key, kv => ParseOrRaw(kv.Value));
        // Cleared even when nothing remains or the result cannot take the block, so a baseline is
        // offered at most once.
        ctx.Gate.AutoVerificationProbeResults.Clear();
        // If the only probe was a screenshot, nothing is attached.
        if (probes.Count == 0)
        {
            return resultJson;
        }

        try
        {
            if (JsonNode.Parse(resultJson) is not JsonObject root)
            {
                return resultJson;
            }

            root["preMutationState"] = JsonSerializer.SerializeToNode(new
            {
                note = "SNAPSHOT TAKEN BEFORE THIS CALL RAN — it describes the model WITHOUT this mutation, and does NOT show this call's effect. The host ran these probes to satisfy POST_MUTATION_VERIFY_REQUIRED so this call did not have to wait a round. Use it ONLY as the baseline for the change BEFORE this one: if that earlier change is not reflected here, revert_last_step rather than building further. To judge THIS call, read its own mutationReceipt / verification block — never these numbers.",
                takenRelativeToThisCall = "before",
                probes,
            });

            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return resultJson;
        }
    }

    /// <summary>
    /// Each probe value is kept as JSON when it parses, otherwise as a plain string; blank values
    /// become null.
    /// </summary>
    private static JsonNode? ParseOrRaw(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return JsonValue.Create(json);
        }
    }
}
