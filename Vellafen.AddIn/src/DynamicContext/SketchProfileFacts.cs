using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The sketch-profile facts of a run — what the last good sketch was, and how to close
/// it into geometry — kept off the run ledger's surface so the ledger keeps paying its own way.
///
/// After a successful <c>create_sketch_new</c>, the hint names the extrude/cut call that closes
/// the sketch. This describes the sketch; the per-tool schema still owns input shape.
///
/// When the sketch holds only circles, the hint offers a through-all cut or the hole wizard,
/// because a sketch of circles closes as a hole a boss can never make.</summary>
internal static class SketchProfileFacts
{
    /// <summary>
    /// Uses the ledger's last successful sketch name; a blank name falls back to a placeholder
    /// label.
    /// </summary>
    internal static string ConsumeSketchHint(RunLedgerState ledger)
    {
        return ConsumeSketchHint(ledger, ledger.LastSuccessfulSketchName);
    }

    internal static string ConsumeSketchHint(RunLedgerState ledger, string sketchName)
    {
        // A blank or null name still yields a usable call, pointing the reader to list_features
        // for the real name.
        var label = string.IsNullOrWhiteSpace(sketchName)
            ? "<the sketch you just drew, from list_features>"
            : sketchName;
        var cut = $"create_cut_extrude(sketchName='{label}', endCondition='through_all')";

        // Any profile that is not known to be circle-only offers both a boss and a through-all
        // cut.
        if (!ledger.LastSketchWasCircleOnly)
        {
            return $"create_boss_extrude(sketchName='{label}', depthMm=…) or {cut}";
        }

        // A circle-only profile closes as a through-all cut or a hole, not as a boss.
        return $"{cut} or create_hole_wizard";
    }

    internal static bool SketchInputLooksCircleOnly(IReadOnlyDictionary<string, object> input)
    {
        var (count, circles) = CountEntities(input);

        // An empty or missing entity list is not circle-only; one circle among two entities gives
        // (2, 1), so false.
        return count > 0 && count == circles;
    }

    internal static int CountCircleEntities(IReadOnlyDictionary<string, object> input)
    {
        return CountEntities(input).Circles;
    }

    /// <summary>
    /// Returns (total entities, circle entities); any missing, non-array or unparseable input
    /// counts as (0, 0).
    /// </summary>
    private static (int Count, int Circles) CountEntities(IReadOnlyDictionary<string, object> input)
    {
        if (input == null || !input.TryGetValue("entities", out var raw))
        {
            return (0, 0);
        }

        try
        {
            // A string is parsed as JSON text as is; any other object is serialized first so both
            // shapes go through one parser.
            var json = raw as string ?? JsonSerializer.Serialize(raw);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return (0, 0);
            }

            var count = 0;
            var circles = 0;

            foreach (var element in doc.RootElement.EnumerateArray())
            {
                count++;

                // Entities with no type, or a non-circle type, count toward the total but not
                // toward circles; the match ignores case.
                if (element.TryGetProperty("type", out var type)
                    && (type.GetString() ?? "").Equals("circle", StringComparison.OrdinalIgnoreCase))
                {
                    circles++;
                }
            }

            return (count, circles);
        }
        catch (JsonException)
        {
            return (0, 0);
        }
        catch (InvalidOperationException)
        {
            return (0, 0);
        }
    }
}
