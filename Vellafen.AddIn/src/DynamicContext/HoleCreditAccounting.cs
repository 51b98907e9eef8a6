/*
 * Adds to the ledger's per-loop hole count from one tool call's JSON result. A hole tool or cut
 * extrude credits its reported count, or a fallback when none is reported. A pattern or mirror
 * credits only its extra instances, and only when the previous mutating tool produced holes; it
 * also marks the ledger as having had a hole pattern applied. Instance counts come from the result
 * first, then from the call's input keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Credits the holes a tool call created to the run ledger, including the instances a
/// pattern or mirror adds when it follows a hole-producing tool.
/// </summary>
internal static class HoleCreditAccounting
{
    internal static void CreditHolesCreated(RunLedgerState ledger, string toolName, JsonElement root, string priorMutatingTool, IReadOnlyDictionary<string, object> input)
    {
        // -1 stands for a holesCreated value that is missing, not a number or out of Int32 range,
        // so the branches below can tell "not reported" apart from a report.
        var reported = root.TryGetProperty("holesCreated", out var holesCreated)
            && holesCreated.ValueKind == JsonValueKind.Number
            && holesCreated.TryGetInt32(out var value)
            ? value
            : -1;

        if (string.Equals(toolName, "create_hole_wizard", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "create_bolt_circle", StringComparison.OrdinalIgnoreCase))
        {
            // A hole tool always credits at least one hole, even when the result reports none or
            // zero.
            ledger.HolesCreatedThisLoop += reported >= 1 ? reported : 1;
            return;
        }

        if (string.Equals(toolName, "create_cut_extrude", StringComparison.OrdinalIgnoreCase))
        {
            if (reported >= 1)
            {
                ledger.HolesCreatedThisLoop += reported;
                return;
            }

            // With no report, a cut extrude counts as holes only when the last sketch held circles
            // only; a recorded circle count of 0 still credits 1.
            if (ledger.LastSketchWasCircleOnly)
            {
                ledger.HolesCreatedThisLoop += Math.Max(ledger.LastCircleOnlySketchCircleCount, 1);
            }

            return;
        }

        if (PatternTools.Contains(toolName) && priorMutatingTool != null && HoleProducingTools.Contains(priorMutatingTool))
        {
            ledger.HolePatternAppliedThisLoop = true;
            var instances = PatternSolvedInstances(root, input);
            if (instances > 1)
            {
                // The pattern's count includes the seed hole, which was already credited, so 6
                // instances add 5.
                ledger.HolesCreatedThisLoop += instances - 1;
                return;
            }

            // A mirror with no usable count still adds its one mirrored copy.
            if (string.Equals(toolName, "create_mirror_feature", StringComparison.OrdinalIgnoreCase))
            {
                ledger.HolesCreatedThisLoop += 1;
            }
        }
    }

    /// <summary>The instance count the pattern reported, else the count its input asked for.</summary>
    private static int PatternSolvedInstances(JsonElement root, IReadOnlyDictionary<string, object> input)
    {
        if (root.TryGetProperty("solvedInstances", out var solved)
            && solved.ValueKind == JsonValueKind.Number
            && solved.TryGetInt32(out var solvedCount)
            && solvedCount >= 1)
        {
            return solvedCount;
        }

        if (root.TryGetProperty("patternedInstances", out var patterned)
            && patterned.ValueKind == JsonValueKind.Number
            && patterned.TryGetInt32(out var patternedCount)
            && patternedCount >= 1)
        {
            return patternedCount;
        }

        return PatternRequestedInstancesFromInput(input);
    }

    private static int PatternRequestedInstancesFromInput(IReadOnlyDictionary<string, object> input)
    {
        if (input == null)
        {
            return 0;
        }

        var total = FirstInt(input, "totalInstances", "count", "instances");
        // A single count below 2 falls through to the per-direction keys.
        if (total >= 2)
        {
            return total;
        }

        var firstDirection = FirstInt(input, "totalInstances1", "count1", "instances1");
        if (firstDirection >= 1)
        {
            var secondDirection = FirstInt(input, "totalInstances2", "count2", "instances2");
            // Two directions of 3 and 4 give 12; a missing second direction counts as 1.
            return firstDirection * (secondDirection >= 1 ? secondDirection : 1);
        }

        return 0;
    }

    private static int FirstInt(IReadOnlyDictionary<string, object> input, params string[] keys)
    {
        // Keys are tried in order and the first one that parses wins; 0 means none of them parsed.
        foreach (var key in keys)
        {
            if (NumberTokens.TryReadCount(GetString(input, key), out var count))
            {
                return count;
            }
        }

        return 0;
    }

    private static string GetString(IReadOnlyDictionary<string, object> input, string key)
    {
        if (input == null || !input.TryGetValue(key, out var value))
        {
            return null;
        }

        return value?.ToString();
    }

    internal static readonly HashSet<string> HoleProducingTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "create_hole_wizard",
        "create_bolt_circle",
    };

    internal static readonly HashSet<string> PatternTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "create_circular_pattern",
        "create_linear_pattern",
        "create_mirror_feature",
    };
}
