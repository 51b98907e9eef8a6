using System.Text.Json;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// An interference the last <c>check_interference</c> found and nothing has since cleared:
/// how many clashes there are, which components they are between, and how deep the worst one goes.
/// </summary>
public sealed record OutstandingInterference(
    int Count,
    IReadOnlyList<string> Pairs,
    double? DeepestOverlapMm);

/// <summary>
/// Reads the one tool result this add-in treats as ground evidence about whether the
/// assembly physically clashes: <c>check_interference</c>, over the bridge's interference
/// detection.
///
/// <para>It lives beside the answer gate rather than inside it because, like the artifact
/// record, this is a fact about a tool result — and because one recorded run
/// requires the same refusal to be possible for a task that is not a fix at all: a
/// build-class editing assignment stated "all wires attached by their ends", the model
/// produced two separate parts, and the only structural report that could have caught it
/// said <c>succeeded: true</c>.</para>
///
/// <para>Reading the bridge contract rather than the host's own wording in which
/// <c>check_interference</c> ran is the same decision the dimension readback makes: the
/// result says what was found and the decision about it stays with the model.</para>
/// </summary>
internal static class InterferenceFinding
{
    /// <summary>
    /// These three names are the bridge's wire fields; renaming one here silently stops every clash
    /// from being recorded, because each read below treats a missing field as "not stated" and
    /// returns.
    /// </summary>
    private const string CountKey = "interferenceCount";
    private const string ItemsKey = "interferences";
    private const string ComponentsKey = "components";

    /// <summary>How many of them are worth reading aloud when the model has stopped trying.</summary>
    private const int PairsNamedToTheUser = 4;

    /// <summary>
    /// Records what <paramref name="resultJson"/> says about whether the assembly clashes.
    ///
    /// <para>Called for every tool result, and returning without doing anything unless the
    /// tool was <c>check_interference</c>. That is what keeps the field out of every
    /// turn whose assembly has never been checked for interference.</para>
    /// </summary>
    internal static void Note(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        // The match ignores case, so "Check_Interference" is read the same way; any other tool
        // name leaves the recorded state exactly as it was.
        if (!string.Equals(toolName, "check_interference", StringComparison.OrdinalIgnoreCase))
            return;

        // Declared outside the try so the using below can own it only once parsing has succeeded.
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(resultJson);
        }
        catch (JsonException ex)
        {
            // Unknown is not the same as zero here. Every other place that cannot tell makes
            // the refusal possible; clearing the field on a parse failure would be the
            // quiet assumption this exists to forbid.
            Logger.Debug("[Interference] check_interference returned text this host could not parse, so whether the assembly clashes is unknown rather than clear: " + ex.Message);
            // Returning leaves any earlier finding in place, so a garbled result after a real
            // clash keeps the clash outstanding.
            return;
        }

        using (doc)
            Read(ctx, doc.RootElement);
    }

    private static void Read(LoopExecutionContext ctx, JsonElement root)
    {
        // A top-level array or string says nothing about a count, and is treated the same as an
        // unreadable result: the previous state stands.
        if (root.ValueKind != JsonValueKind.Object)
            return;

        // The number is what decides it, exactly as `newFeatureCount` does for a mutation.
        // A result with no number at all is not read as zero: that would be the assumption.
        if (!root.TryGetProperty(CountKey, out var countElement)
            || countElement.ValueKind != JsonValueKind.Number
            || !countElement.TryGetInt32(out var count))
        {
            // A count written as 2.0 or beyond the Int32 range fails TryGetInt32 and is ignored
            // here rather than truncated or clamped.
            return;
        }

        // Zero clears it: a model that moved a part far enough has done the work, and a
        // refusal that ignored that would be the same wrongness in the other direction.
        ctx.Gate.OutstandingInterference = count > 0
            ? new OutstandingInterference(count, Pairs(root), DeepestOverlapMm(root))
            : null;
    }

    /// <summary>
    /// The clashing pairs by display name, named to the user when the model stops.
    ///
    /// <para>Names, not instance ids: the user is looking at the Feature Tree, and a pair
    /// of names is something the user can find there.</para>
    /// </summary>
    private static IReadOnlyList<string> Pairs(JsonElement root)
    {
        if (!root.TryGetProperty(ItemsKey, out var items) || items.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        // Order follows the bridge's array, so the first pairs shown to the user are the first
        // ones it reported.
        var pairs = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            // An item without a components array is skipped rather than failing the whole read;
            // the count still comes from interferenceCount, so Pairs may be shorter than Count or
            // empty.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty(ComponentsKey, out var components)
                || components.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            // Non-string and blank names are dropped, so ["Ring-1", null, "Face-2"] joins to
            // "Ring-1 / Face-2", and an item with only one usable name still appears on its own.
            var names = components.EnumerateArray()
                .Where(name => name.ValueKind == JsonValueKind.String)
                .Select(name => name.GetString())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            if (names.Count > 0)
                pairs.Add(string.Join(" / ", names));
        }
        return pairs;
    }

    /// <summary>
    /// The largest overlap on any axis this assembly's interferences were measured along.
    ///
    /// <para>Surfaced because a clash is not always a total collision: the ring that
    /// one recorded run produced overlapped the face by thirteen millimetres, and "two parts are
    /// interfering" undersells that by not saying how far they are from fitting together.</para>
    /// </summary>
    private static double? DeepestOverlapMm(JsonElement root)
    {
        if (!root.TryGetProperty(ItemsKey, out var items) || items.ValueKind != JsonValueKind.Array)
            return null;

        // Stays null when no item carries a numeric extent, so the note omits the depth sentence
        // rather than claiming zero.
        double? deepest = null;
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("clashExtentMm", out var extent)
                || extent.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The deepest value is taken across every axis of every item, so extents {x:2, y:13,
            // z:0.5} and {x:4} give 13.
            foreach (var axis in ExtentAxisKeys)
            {
                // A negative or zero axis value is still a candidate; it only wins when nothing
                // larger appears.
                if (extent.TryGetProperty(axis, out var element)
                    && element.ValueKind == JsonValueKind.Number
                    && element.TryGetDouble(out var mm)
                    && (deepest is null || mm > deepest.Value))
                {
                    deepest = mm;
                }
            }
        }
        return deepest;
    }

    private static readonly string[] ExtentAxisKeys = ["xMm", "yMm", "zMm"];

    // -----------------------------------------------------------------------
    // the refusal
    // -----------------------------------------------------------------------

    /// <summary>
    /// The one sentence the loop ends a turn with when the answer gate is about to refuse
    /// it — the only place an interference that nothing resolved is named at all.
    ///
    /// <para>This is a host message rather than model output precisely because the model did
    /// not get to say anything. Left to generate one it returns whatever reads smoothest, which
    /// is how one recorded run's first turn ended: success copy, and the two parts still overlapping
    /// on screen. A message the model did not write is allowed to name a consequence —
    /// that the parts "occupy the same space" is not an assembly — that no instruction in the
    /// system prompt can, because only this code knows the refusal happened.</para>
    /// </summary>
    internal static string UnresolvedNote(LoopExecutionContext ctx)
    {
        var outstanding = ctx.Gate.OutstandingInterference;
        if (outstanding is null)
            return null;

        // At most four pairs are listed; with six clashes the user sees the first four and the
        // count still says 6.
        var named = outstanding.Pairs.Count > 0
            ? " (" + string.Join(", ", outstanding.Pairs.Take(PairsNamedToTheUser)) + ")"
            : string.Empty;

        // Invariant culture keeps a point decimal on any Windows locale; "0.##" rounds to two
        // places, so 12.999 prints as 13 and 0.5 as 0.5.
        var extent = outstanding.DeepestOverlapMm is { } mm
            ? " They push into each other by up to " + mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm."
            : string.Empty;

        return $"**Interference** — SolidWorks found {outstanding.Count} clash(es) between components{named} and "
            + "nothing on this turn cleared them." + extent + " Parts sharing the same space are not an assembly; "
            + "check this before the model is used.";
    }

    /// <summary>
    /// The same condition phrased for the tool result itself, not the transcript.
    ///
    /// <para>The knowledge needed to resolve the clash lives in the tool results that never
    /// reach the user—the measured geometry, which mate constrained which DOF, what a move
    /// would have to be relative to. That is where a model is steered, and because this arrives
    /// mid-loop it can change the next move. The user-facing note above can only report what
    /// survived to its answer.</para>
    /// </summary>
    internal static string OutstandingWorkFor(LoopExecutionContext ctx)
    {
        var outstanding = ctx.Gate.OutstandingInterference;
        if (outstanding is null)
            return null;

        // Returns null when nothing is outstanding, so callers must treat null as "add no steering
        // note"; the count is the only measured value repeated here.
        return $"UNRESOLVED INTERFERENCE — check_interference reported {outstanding.Count} clash(es) and nothing since "
            + "has cleared them. This outranks every remaining edge treatment and every cosmetic step in your plan: "
            + "parts occupying the same space is a defect in the deliverable, a chamfer is not. Either move what can "
            + "move and re-run check_interference, or — if the numbers the specification fixes make the clash "
            + "unavoidable — stop and end the turn with [ANSWER] stating the measured overlap and the decision "
            + "you need from the user. Asking is a legitimate way to finish this turn; silently building "
            + "something else is not.";
    }
}
