/*
 * Shrinks a tool's result JSON to a per-turn character budget chosen from the tool name and the
 * outcome the result reports. ElideForRetention first tries ElideLargestArray, which repeatedly
 * finds the heaviest array within a few levels of nesting and binary-searches how many leading
 * elements still fit, writing the trimmed array and a hostElided note back into one shared parsed
 * tree. If trimming cannot reach the budget, TruncateToValidJson rebuilds a new object from the
 * top-level fields. It then falls back in turn to array trimming, halving scalar limits, and a
 * note-only object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Shapes one tool result before the host carries it forward in the conversation.
    ///
    /// Elision removes elements from the largest array rather than cutting the object in half, so
    /// the surviving arrays keep their shape. When no array can be trimmed enough, the result is
    /// rebuilt as a parseable object with long scalars cut short, nested fields readmitted only as
    /// far as they fit, and a truncation note naming every field that was shortened or left out.
    /// </summary>
    internal static class ToolResultRetentionPolicy
    {
        /// <summary>
        /// Allowances in characters of serialised JSON; BudgetFor picks one of these three per
        /// result.
        /// </summary>
        internal const int RetainedResultMaxChars = 16000;
        internal const int FailedResultMaxChars = 48000;
        internal const int HostAuthoredResultMaxChars = 64000;

        /// <summary>
        /// The tail of an elided span gets one part in four of the space left after the marker
        /// reserve.
        /// </summary>
        private const int ElidedTailDivisor = 4;
        /// <summary>
        /// Room kept back for the elision marker text that ElideMiddle inserts between head and
        /// tail.
        /// </summary>
        private const int ElisionMarkerReserveChars = 32;
        /// <summary>
        /// Arrays at or below this count are never chosen for trimming, and trimming never keeps
        /// fewer than this many elements.
        /// </summary>
        internal const int MinArrayElementsRetained = 8;

        /// <summary>
        /// Where the host records what it removed from an array.
        /// </summary>
        internal const string HostElidedField = "hostElided";

        /// <summary>
        /// Limits how many object levels below the root FindHeaviestArray descends.
        /// </summary>
        private const int MaxArraySearchDepth = 3;
        internal const int RetainedScalarMaxChars = 2000;
        internal const string TruncatedField = "truncated";
        internal const string TruncationNoteField = "truncationNote";
        /// <summary>
        /// Smallest allowance a readmitted field is elided down to, and the floor at which
        /// ShrinkScalarsUntilItFits stops halving.
        /// </summary>
        private const int MinReadmittedFieldChars = 240;

        internal static bool CarriesCaptures(string resultJson)
        {
            // A plain substring test on the quoted key name, not a parse, so the key matches at
            // any nesting depth and no JSON validity is required.
            return !string.IsNullOrEmpty(resultJson) && resultJson.Contains("\"localPaths\"");
        }

        internal static bool IsHostAuthored(string toolName)
        {
            // Matching ignores case, so "Update_Plan" counts as host-authored too.
            return string.Equals(toolName, "update_plan", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "find_tools", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The turn's allowance for one result. Host-authored results and results carrying a
        /// capture get the largest allowance, failed results the next, everything else the least.
        /// </summary>
        internal static int BudgetFor(string toolName, string resultJson)
        {
            // This check comes before the outcome check, so a failed result that carries a capture
            // still gets the largest allowance.
            if (IsHostAuthored(toolName) || CarriesCaptures(resultJson))
            {
                return HostAuthoredResultMaxChars;
            }

            (bool ok, string error) = BedrockToolAgentRunner.ParseToolOutcome(resultJson);
            // A result counts as failed either when its outcome is not ok or when it carries any
            // non-blank error text, even alongside ok.
            if (!ok || !string.IsNullOrWhiteSpace(error))
            {
                return FailedResultMaxChars;
            }

            return RetainedResultMaxChars;
        }

        /// <summary>
        /// Splits what remains of <paramref name="budgetChars"/> after the elision marker into a
        /// head and a tail, the tail getting a quarter.
        /// </summary>
        internal static (int, int) ElisionSplit(int budgetChars)
        {
            // For example, a budget of 16000 leaves 15968, split as head 11976 and tail 3992; a
            // budget of 32 or less yields (0, 0).
            int available = budgetChars - ElisionMarkerReserveChars;
            if (available <= 0)
            {
                return (0, 0);
            }

            int tailChars = available / ElidedTailDivisor;
            return (available - tailChars, tailChars);
        }

        internal static string ElideForRetention(string toolName, string resultJson)
        {
            if (string.IsNullOrEmpty(resultJson))
            {
                return resultJson;
            }

            // The budget is worked out before the length check so results under their own
            // allowance come back unchanged, the same string instance.
            int budgetChars = BudgetFor(toolName, resultJson);
            if (resultJson.Length <= budgetChars)
            {
                return resultJson;
            }

            // The truncation fallback runs only when array trimming returns null: either the text
            // is not a JSON object or trimming could not reach the budget.
            return ElideLargestArray(resultJson, budgetChars, toolName) ?? TruncateToValidJson(resultJson, budgetChars, toolName);
        }

        /// <summary>
        /// Removes elements from the largest array inside <paramref name="resultJson"/> until it
        /// fits, keeping the leading ones and recording beside the array, under
        /// <see cref="HostElidedField"/>, how many there were and how to read the rest.
        /// Returns <c>null</c> when the result is not a JSON object or no removal brings it under
        /// the budget.
        /// </summary>
        internal static string ElideLargestArray(string resultJson, int budgetChars, string toolName)
        {
            JsonNode parsed;
            try
            {
                parsed = JsonNode.Parse(resultJson);
            }
            catch (JsonException)
            {
                return null;
            }

            if (parsed is not JsonObject root)
            {
                return null;
            }

            // Tracks whether any trim happened, so an object with no trimmable array returns null
            // rather than the unchanged text.
            bool changed = false;
            string current = resultJson;
            // Each pass mutates the same parsed tree, so a later pass sees earlier trims and may
            // pick a different array once the first one shrinks to its new size.
            while (current.Length > budgetChars)
            {
                ArrayLocation? found = FindHeaviestArray(root, depth: 0);
                // Once the heaviest remaining array is at the minimum count, further passes could
                // not shrink anything, so the loop stops.
                if (found is null || found.Value.Array.Count <= MinArrayElementsRetained)
                {
                    break;
                }

                ArrayLocation target = found.Value;
                current = TrimToFit(target, budgetChars, toolName);
                changed = true;
            }

            if (!changed)
            {
                return null;
            }

            // Trimming may leave the text still over budget; the caller then takes the truncation
            // path with the original text, not this partial result.
            return current.Length <= budgetChars ? current : null;
        }

        private static string TrimToFit(ArrayLocation target, int budgetChars, string toolName)
        {
            int originalCount = target.Array.Count;
            // Elements are cloned up front because WithTruncatedArray replaces the array in its
            // owner, and a node can belong to only one parent.
            List<JsonNode> elements = target.Array
                .Select(node => node?.DeepClone())
                .ToList();

            // Binary search for the largest kept count between the minimum and one fewer than the
            // total whose whole serialised document fits; for 100 elements the first probe is 8 +
            // (99 - 8) / 2 = 53.
            int low = MinArrayElementsRetained;
            int high = originalCount - 1;
            int bestKept = MinArrayElementsRetained;
            string best = null;

            while (low <= high)
            {
                int mid = low + ((high - low) / 2);
                string candidate = WithTruncatedArray(target, elements, mid, originalCount, toolName);
                if (candidate.Length <= budgetChars)
                {
                    best = candidate;
                    bestKept = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            // When no count fits, the result is rebuilt with the minimum count so the caller still
            // gets the smallest version this array allows.
            return best ?? WithTruncatedArray(target, elements, bestKept, originalCount, toolName);
        }

        /// <summary>
        /// The array carrying the most characters, together with the object and key that hold it,
        /// so the truncation note can be attached to that object.
        /// </summary>
        private static ArrayLocation? FindHeaviestArray(JsonObject owner, int depth)
        {
            // Ties go to the array found first, because a later one must be strictly heavier to
            // replace it.
            ArrayLocation? heaviest = null;
            int heaviestChars = 0;

            foreach (KeyValuePair<string, JsonNode> pair in owner)
            {
                if (pair.Value is JsonArray array)
                {
                    // Arrays at or below the minimum are not candidates, but their object elements
                    // are still searched below.
                    if (array.Count > MinArrayElementsRetained)
                    {
                        // Weight is the serialised length of the array, so a few long strings can
                        // outweigh many short entries.
                        int chars = array.ToJsonString().Length;
                        if (chars > heaviestChars)
                        {
                            heaviest = new ArrayLocation(owner, pair.Key, array);
                            heaviestChars = chars;
                        }
                    }

                    if (depth < MaxArraySearchDepth)
                    {
                        foreach (JsonNode node in array)
                        {
                            if (node is JsonObject nested)
                            {
                                ArrayLocation? found = FindHeaviestArray(nested, depth + 1);
                                if (found is not null && found.Value.Array.ToJsonString().Length > heaviestChars)
                                {
                                    heaviest = found;
                                    heaviestChars = found.Value.Array.ToJsonString().Length;
                                }
                            }
                        }
                    }
                }
                else if (pair.Value is JsonObject nested && depth < MaxArraySearchDepth)
                {
                    ArrayLocation? found = FindHeaviestArray(nested, depth + 1);
                    if (found is not null && found.Value.Array.ToJsonString().Length > heaviestChars)
                    {
                        heaviest = found;
                        heaviestChars = found.Value.Array.ToJsonString().Length;
                    }
                }
            }

            return heaviest;
        }

        private static string WithTruncatedArray(
            ArrayLocation target,
            IReadOnlyList<JsonNode> elements,
            int keptCount,
            int totalCount,
            string toolName)
        {
            var kept = new JsonArray();
            for (int index = 0; index < keptCount; index++)
            {
                kept.Add(elements[index]?.DeepClone());
            }

            // Replaces the array in its owner, so each candidate leaves the shared tree changed
            // even when it is not the one kept.
            target.Owner[target.Field] = kept;

            var note = new JsonObject
            {
                ["field"] = target.Field,
                ["keptCount"] = keptCount,
                ["totalCount"] = totalCount,
                ["refetchWith"] = RefetchInstruction(toolName, totalCount - keptCount),
            };

            // Keeps one note per array field in each owner: a single note for a different field
            // becomes a two-element array, a list has any note for this field replaced by the new
            // one at its end, and a note for the same field is overwritten.
            if (target.Owner[HostElidedField] is JsonObject existing && existing["field"]?.GetValue<string>() != target.Field)
            {
                target.Owner[HostElidedField] = new JsonArray(existing.DeepClone(), note);
            }
            else if (target.Owner[HostElidedField] is JsonArray notes)
            {
                var merged = new JsonArray();
                foreach (JsonNode node in notes)
                {
                    if (node?["field"]?.GetValue<string>() != target.Field)
                    {
                        merged.Add(node?.DeepClone());
                    }
                }

                merged.Add(note);
                target.Owner[HostElidedField] = merged;
            }
            else
            {
                target.Owner[HostElidedField] = note;
            }

            // The whole document is serialised from the root, so the candidate length covers every
            // field and every earlier trim.
            return target.Owner.Root.ToJsonString();
        }

        private static string RefetchInstruction(string toolName, int dropped)
        {
            IReadOnlyList<string> narrowing = ToolInputParameters.NarrowingParametersFor(toolName);
            // A tool with no narrowing parameters gets a generic instruction; otherwise the
            // parameters are listed, joined by " / ".
            if (narrowing.Count <= 0)
            {
                return $"call {toolName} again against a single body, feature or component to read the {dropped} " +
                    "entries the host dropped";
            }

            return $"call {toolName} again narrowed by {string.Join(" / ", narrowing)} to read the {dropped} " +
                "entries the host dropped";
        }

        /// <summary>
        /// Last resort for a result no single array trim could bring under the budget: emit a
        /// parseable object that reports the truncation rather than cutting the JSON in half.
        /// Host-attached keys are kept whole, long strings are cut short, nested objects and arrays
        /// are set aside and readmitted, smallest first, as far as they fit.
        /// </summary>
        internal static string TruncateToValidJson(string resultJson, int budgetChars, string toolName)
        {
            // The same short-circuit as ElideForRetention, so this entry point can also be called
            // directly with any budget.
            if (string.IsNullOrEmpty(resultJson) || resultJson.Length <= budgetChars)
            {
                return resultJson;
            }

            (int headChars, int tailChars) = ElisionSplit(budgetChars);

            JsonObject root;
            try
            {
                root = JsonNode.Parse(resultJson) as JsonObject;
            }
            catch (JsonException)
            {
                root = null;
            }

            if (root is null)
            {
                // Text that is not a JSON object cannot be rebuilt, so it is cut to head and tail
                // around a marker and the output may not be parseable.
                return ElideMiddle(resultJson, headChars, tailChars);
            }

            var kept = new JsonObject();
            var setAside = new List<KeyValuePair<string, JsonNode>>();
            var shortenedKeys = new List<string>();
            foreach (KeyValuePair<string, JsonNode> pair in root)
            {
                // Host-attached keys are copied whole and never shortened or set aside, so their
                // size counts against the budget first.
                if (MutationReceiptLedger.IsHostAttachedKey(pair.Key))
                {
                    kept[pair.Key] = pair.Value?.DeepClone();
                }
                else if (pair.Value is JsonObject || pair.Value is JsonArray)
                {
                    setAside.Add(new KeyValuePair<string, JsonNode>(pair.Key, pair.Value.DeepClone()));
                }
                else if (pair.Value is JsonValue value && value.TryGetValue(out string text) && text.Length > RetainedScalarMaxChars)
                {
                    kept[pair.Key] = text.Substring(0, RetainedScalarMaxChars);
                    shortenedKeys.Add(pair.Key);
                }
                else
                {
                    kept[pair.Key] = pair.Value?.DeepClone();
                }
            }

            List<string> setAsideKeys = setAside.Select(entry => entry.Key).ToList();
            kept[TruncatedField] = true;
            // This provisional note lists every set-aside key as both elided and unread. The final
            // note lists each key at most once, so it is never longer, and the budget checks made
            // during readmission stay conservative.
            kept[TruncationNoteField] = TruncationNote(toolName, resultJson.Length, budgetChars, setAsideKeys, setAsideKeys, shortenedKeys);

            (List<string> elidedKeys, List<string> unreadKeys) = ReadmitSetAsideFields(kept, setAside, budgetChars);
            kept[TruncationNoteField] = TruncationNote(toolName, resultJson.Length, budgetChars, elidedKeys, unreadKeys, shortenedKeys);

            string serialized = kept.ToJsonString();
            if (serialized.Length <= budgetChars)
            {
                return serialized;
            }

            // Readmitted fields that fitted whole may still hold arrays, so array trimming is
            // tried on the rebuilt text before scalars are shrunk further.
            return ElideLargestArray(serialized, budgetChars, toolName)
                ?? ShrinkScalarsUntilItFits(kept, budgetChars)
                ?? NoteOnly(toolName, resultJson.Length, budgetChars, setAsideKeys, shortenedKeys);
        }

        private static string ShrinkScalarsUntilItFits(JsonObject kept, int budgetChars)
        {
            // Limits go 1000, 500, 250, then 125; the loop stops once the limit reaches 240 or
            // below, after at most four passes.
            int limit = RetainedScalarMaxChars;
            while (limit > MinReadmittedFieldChars)
            {
                limit /= 2;
                foreach (string key in kept.Select(pair => pair.Key).ToList())
                {
                    // The note itself is never cut, so the list of affected fields survives every
                    // pass.
                    if (string.Equals(key, TruncationNoteField, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (kept[key] is JsonValue value && value.TryGetValue(out string text) && text.Length > limit)
                    {
                        // Cuts apply to kept in place, so if every pass fails, the object handed
                        // to later steps has already lost text.
                        kept[key] = text.Substring(0, limit);
                    }
                }

                string serialized = kept.ToJsonString();
                if (serialized.Length <= budgetChars)
                {
                    return serialized;
                }
            }

            return null;
        }

        private static string NoteOnly(
            string toolName,
            int resultChars,
            int budgetChars,
            IReadOnlyList<string> unreadKeys,
            IReadOnlyList<string> shortenedKeys)
        {
            // Every set-aside key is reported unread and none as elided, since this output keeps
            // none of the fields.
            return new JsonObject
            {
                [TruncatedField] = true,
                [TruncationNoteField] = TruncationNote(toolName, resultChars, budgetChars, System.Array.Empty<string>(), unreadKeys, shortenedKeys),
            }.ToJsonString();
        }

        /// <summary>
        /// Puts the set-aside fields back, smallest first. A field that does not fit whole is
        /// readmitted as its serialised text with the middle elided, halving its allowance until it
        /// fits; one that never fits is removed. Returns the keys elided and the keys left out.
        /// </summary>
        private static (List<string>, List<string>) ReadmitSetAsideFields(
            JsonObject kept,
            IReadOnlyList<KeyValuePair<string, JsonNode>> setAside,
            int budgetChars)
        {
            var elidedKeys = new List<string>();
            var unreadKeys = new List<string>();

            // Smallest first lets as many whole fields as possible fit before larger ones claim
            // the remaining room.
            foreach (KeyValuePair<string, JsonNode> entry in setAside.OrderBy(entry => entry.Value.ToJsonString().Length))
            {
                (string key, JsonNode value) = entry;
                kept[key] = value.DeepClone();
                if (kept.ToJsonString().Length <= budgetChars)
                {
                    continue;
                }

                // A field that does not fit whole comes back as a string of its serialised JSON
                // with the middle cut out, no longer as structure, and the escaping this adds
                // counts against the budget.
                string text = value.ToJsonString();
                bool fitted = false;
                // For a 30000-character field under a 16000 budget, allowances run 15760, 7880,
                // 3940, 1970, 985, 492, 246; the next value, 123, ends the loop.
                for (int allowance = Math.Min(text.Length, budgetChars - MinReadmittedFieldChars);
                    allowance >= MinReadmittedFieldChars;
                    allowance /= 2)
                {
                    (int headChars, int tailChars) = ElisionSplit(allowance);
                    kept[key] = ElideMiddle(text, headChars, tailChars);
                    if (kept.ToJsonString().Length <= budgetChars)
                    {
                        fitted = true;
                        break;
                    }
                }

                if (fitted)
                {
                    elidedKeys.Add(key);
                }
                else
                {
                    // A field that fits at no allowance is removed completely rather than left in
                    // its last over-budget form.
                    kept.Remove(key);
                    unreadKeys.Add(key);
                }
            }

            return (elidedKeys, unreadKeys);
        }

        private static string TruncationNote(
            string toolName,
            int resultChars,
            int budgetChars,
            IReadOnlyList<string> elidedKeys,
            IReadOnlyList<string> unreadKeys,
            IReadOnlyList<string> shortenedKeys)
        {
            // The text repeats that a listed field is unread rather than empty, so a reader does
            // not take a missing field for zero.
            return $"{toolName} returned {resultChars} characters, past the {budgetChars} this turn can carry, " +
                "and it could not be shortened by trimming one list. " +
                (shortenedKeys.Count > 0 ? "CUT SHORT: " + string.Join(", ", shortenedKeys) + ". " : string.Empty) +
                (elidedKeys.Count > 0 ? "ELIDED TO FIT (head and tail present, middle marked): " + string.Join(", ", elidedKeys) + ". " : string.Empty) +
                (unreadKeys.Count > 0 ? "UNREAD, NOT EMPTY: " + string.Join(", ", unreadKeys) + ". " : string.Empty) +
                "A field named here is unread, never empty and never zero — re-read the one you need with a narrower scope (a page, a component, or a single feature).";
        }

        internal static string ElideMiddle(string text, int headChars, int tailChars)
        {
            // Text already within head plus tail is returned whole; with head 0 and tail 0, any
            // non-empty text becomes only the marker.
            if (string.IsNullOrEmpty(text) || text.Length <= headChars + tailChars)
            {
                return text;
            }

            int elidedChars = text.Length - headChars - tailChars;
            // For example, 100 characters with head 60 and tail 20 keep the first 60, report 20
            // chars elided, and keep the last 20.
            return text.Substring(0, headChars) + $"\n…[{elidedChars} chars elided]…\n" + text.Substring(text.Length - tailChars);
        }

        /// <remarks>
        /// The object the array is a value of, the key it is stored under, and the array itself.
        /// </remarks>
        private readonly record struct ArrayLocation(JsonObject Owner, string Field, JsonArray Array);
    }
}
